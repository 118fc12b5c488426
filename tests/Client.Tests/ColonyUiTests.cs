/*
 * Drives the client's message handlers with hand-built server messages, and reads what the client
 * sends through a recording network. Each test builds the payload a handler reads, field by field,
 * and hands it to ClientWrapper.ProcessMessage. It then checks the inventory, the stockpile,
 * crafting, science, happiness or statistics state that results. The constructor resets the static
 * item registry, the locale, the active colony and the item action queue, and installs a fresh
 * recorder. Tests that need UI build their components on inactive objects, wire the serialized
 * fields, and then activate them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client.Happiness;
using Client.Science;
using ColonySurvival.Client.UI.Ingame;
using Shared;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex;
using Welremex.JSON;
using Welremex.Networking;
using Welremex.UI.Localization;
using Xunit;

namespace Client.Tests
{
	/// <summary>
	/// Takes the place of the connection in ClientWrapper and keeps what the client sends.
	/// </summary>
	public class RecordingNetwork : INetwork
	{
		/// <summary>
		/// Holds each sent message as its own byte array, oldest first; Last searches it from the
		/// end.
		/// </summary>
		public readonly List<byte[]> Sent = new List<byte[]>();

		public bool TryGetMessage(ref MessageIn message) { return false; }
		public void Send(ByteBuilder data, NetworkMessageReliability reliability) { Sent.Add(data.ToArray()); }
		/// <summary>
		/// Copies only the first dataLength bytes, because the buffer passed in can be longer than
		/// the message.
		/// </summary>
		public void Send(byte[] data, int dataLength, NetworkMessageReliability reliability) { Sent.Add(data.AsSpan(0, dataLength).ToArray()); }
		public void OnUpdate() { }
		public void Close() { }

		public static RecordingNetwork Install()
		{
			ClientWrapper.Release();
			// The reflection that follows reads the static instance field and swaps its private
			// network for the recorder, so every later send lands in Sent.
			ClientWrapper.TryGetManager(out RecordingNetwork _);
			object wrapper = typeof(ClientWrapper).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			RecordingNetwork network = new RecordingNetwork();
			typeof(ClientWrapper).GetField("network", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wrapper, network);
			return network;
		}

		/// <summary>
		/// The last message of the type, read past its type.
		/// </summary>
		public ByteReader Last(ServerMessageType type)
		{
			// Searches newest first, so when a test sends the same type twice it checks the most
			// recent message.
			for (int i = Sent.Count - 1; i >= 0; i--)
			{
				ByteReader reader = ByteReader.Get(Sent[i]);
				// The type is read as a U16, and the returned reader is already positioned at the
				// message's first field.
				if ((ServerMessageType)reader.ReadU16() == type)
				{
					return reader;
				}
			}
			throw new Xunit.Sdk.XunitException("nothing sent of type " + type);
		}

		/// <summary>
		/// A server message's bytes: its type, then what the writer writes.
		/// </summary>
		public static byte[] Message(ClientMessageType type, Action<ByteBuilder> write)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				// The type goes first, because Receive reads it back with ReadClientMessageType
				// before dispatching.
				builder.Write(type);
				write(builder);
				return builder.ToArray();
			}
		}

		/// <summary>
		/// Hands one server message to the client as the network loop does.
		/// </summary>
		public static void Receive(ClientMessageType type, Action<ByteBuilder> write)
		{
			ByteReader reader = ByteReader.Get(Message(type, write));
			// Calls the handler directly instead of going through TryGetMessage, which on the
			// recorder always returns false.
			ClientWrapper.ProcessMessage(reader.ReadClientMessageType(), reader);
		}
	}

	public class ColonyUiTests : TempDirectoryTest
	{
		/// <summary>
		/// Item indices registered by AddType; the locale below names only stone and coin.
		/// </summary>
		const ushort Stone = 1, Planks = 2, Coin = 3;

		readonly RecordingNetwork network;
		readonly Colony colony = new Colony(4);

		/// <summary>
		/// The registries are static and tests run one at a time, so each test starts by clearing
		/// the item types, the locale and the pending item actions.
		/// </summary>
		public ColonyUiTests()
		{
			ItemTypes.Reset();
			AddType("stone", Stone);
			AddType("planks", Planks);
			AddType("coin", Coin);
			Locale.ClearLocale();
			Locale.LoadAdditionalLocale(JSON.DeserializeString("{\"types\": {\"stone\": \"Stone\", \"coin\": \"Coin\"}}"));
			GameManager.WorldContext.ActiveColony = colony;
			GameManager.WorldContext.Files = new FileTable();
			// Leaves no unacknowledged actions behind, so no earlier test's moves get replayed
			// onto this test's server states.
			ItemManagementAction.ActionQueue.Clear();
			network = RecordingNetwork.Install();
		}

		static void AddType(string name, ushort index)
		{
			ItemTypes.IndexLookup.Register(name, index);
			// A MaxStackSize of 100 gives the slot arithmetic in the inventory test: eight slots
			// hold at most 800 of one type.
			ItemTypes._TypeByUShort[index] = new ItemTypes.ItemType { Name = name, ItemIndex = index, MaxStackSize = 100, Icon = name + ".png" };
		}

		/// <summary>
		/// Eight slots, then the stockpile's (type, amount) entries.
		/// </summary>
		static void ReceiveState(InventoryItem[] slots, params (ushort type, int amount)[] stockpile)
		{
			RecordingNetwork.Receive(ClientMessageType.StockpileInventoryUpdate, b =>
			{
				// The message always carries eight slots; slots the caller omits are sent as
				// InventoryItem.Empty.
				for (int i = 0; i < 8; i++)
				{
					InventoryItem slot = i < slots.Length ? slots[i] : InventoryItem.Empty;
					b.WriteVariable(slot.Type);
					b.WriteVariable(slot.Amount);
				}
				// The stockpile part is a count and then (type, amount) pairs, with amounts
				// written as unsigned values.
				b.WriteVariable((uint)stockpile.Length);
				foreach ((ushort type, int amount) in stockpile)
				{
					b.WriteVariable(type);
					b.WriteVariable((uint)amount);
				}
			});
		}

		[Fact]
		public void StockpileUpdateFillsBothAndAQuickMoveIsSentAndReplayedUntilAcknowledged()
		{
			ReceiveState(new[] { new InventoryItem(Planks, 5) }, (Stone, 30));
			Assert.Equal((Planks, 5), (Inventory.GetAt(0).Type, Inventory.GetAt(0).Amount));
			Assert.Equal(30, colony.Stockpile.GetAmount(Stone));
			// A state message alone leaves IsUISynced false.
			Assert.False(Inventory.IsUISynced);

			// A quick move takes the stockpile's stone into the first free slot.
			Assert.True(InventoryStockpileMenu.OnClickStockpile(Stone, 30, PointerEventData.InputButton.Left, false, true));
			Assert.Equal((Stone, 30), (Inventory.GetAt(1).Type, Inventory.GetAt(1).Amount));
			Assert.Equal(0, colony.Stockpile.GetAmount(Stone));
			ByteReader sent = network.Last(ServerMessageType.ClientToServerActionQueue);
			// The queued action is read as eleven variable ints. The expected array puts the
			// action id at position 7 and the action kind last.
			int[] fields = new int[11];
			for (int i = 0; i < fields.Length; i++)
			{
				fields[i] = sent.ReadVariableInt();
			}
			uint actionID = (uint)fields[7];
			Assert.Equal(new[] { 0, 0, Stone, 30, 0, 0, 0, (int)actionID, Stone, 30, (int)ItemManagementAction.EAction.StockpileToInventory }, fields);

			// A server state from before the move gets the move replayed on top of it.
			ReceiveState(new[] { new InventoryItem(Planks, 5) }, (Stone, 30));
			Assert.Equal(30, Inventory.GetAt(1).Amount);
			Assert.Equal(0, colony.Stockpile.GetAmount(Stone));

			// Once acknowledged, the server's state is taken as it is.
			RecordingNetwork.Receive(ClientMessageType.ProcessedItemManagementAction, b => b.WriteVariable(actionID));
			// After the acknowledgement, nothing is replayed, so this state already holds the
			// moved stone in slot 1.
			ReceiveState(new[] { new InventoryItem(Planks, 5), new InventoryItem(Stone, 30) }, (Stone, 0));
			Assert.Equal(30, Inventory.GetAt(1).Amount);
		}

		[Fact]
		public void StockpileFilterOnAmountFollowsTheCurrentAmount()
		{
			GameObject panel = new GameObject("Stockpile", typeof(RectTransform));
			panel.SetActive(false);
			InventoryStockpileMenu menu = panel.AddComponent<InventoryStockpileMenu>();
			RectTransform content = Wire<RectTransform>(menu, "contentParent");
			Wire<RectTransform>(menu, "draggingTransform");
			Wire<TMP_InputField>(menu, "searchFilterField");
			Wire<Scrollbar>(menu, "contentScrollbar");
			GameObject prototype = new GameObject("Tile", typeof(RectTransform), typeof(StockpileItem), typeof(RawImage));
			Child(prototype, "Amount").AddComponent<TextMeshProUGUI>();
			prototype.SetActive(false);
			Set(menu, "prototype", prototype);
			panel.SetActive(true);
			ReceiveState(new InventoryItem[0], (Stone, 3), (Planks, 50));
			// "<5" hides tiles with 5 or more; planks at 50 are hidden. When planks drop to 2, the
			// same tile shows again with the new amount.
			menu.SetFilter("<5");
			Engine.Step();
			StockpileItem planks = content.GetComponentsInChildren<StockpileItem>(true).Single(tile => tile.GetItemType() == Planks);
			Assert.False(planks.gameObject.activeSelf);

			ReceiveState(new InventoryItem[0], (Stone, 3), (Planks, 2));
			Engine.Step();
			Assert.True(planks.gameObject.activeSelf);
			Assert.Equal("2", planks.GetComponentInChildren<TextMeshProUGUI>().text);
		}

		[Fact]
		public void InventoryTopsUpStacksBeforeEmptySlotsAndConsumesAllOrNothing()
		{
			ReceiveState(new[] { InventoryItem.Empty, new InventoryItem(Stone, 90) });
			// Trace: slot 1 is topped up from 90 to 100 (10 placed), then the seven empty slots
			// take 100 each (700). Of the 800, 710 fit and 90 are left over. The call returns
			// false because not everything fit, and every slot now holds 100 stone, 800 in all.
			Assert.False(Inventory.AddPossible(new InventoryItem(Stone, 800), out InventoryItem rest, true));
			Assert.Equal(90, rest.Amount);
			Assert.Equal(100, Inventory.GetAt(1).Amount);
			Assert.Equal(800, Inventory.Contains(Stone));
			ByteReader produced = network.Last(ServerMessageType.ClientToServerActionQueue);
			// Skips the ten fields before the action kind, using the same eleven-field layout as
			// the quick-move test.
			for (int i = 0; i < 10; i++)
			{
				produced.ReadVariableInt();
			}
			Assert.Equal((int)ItemManagementAction.EAction.InventoryProducedItem, produced.ReadVariableInt());

			// There is no coin, so the whole list fails and none of the stone is taken: all or
			// nothing.
			Assert.False(Inventory.TryConsume(new List<InventoryItem> { new InventoryItem(Stone, 10), new InventoryItem(Coin, 1) }));
			Assert.Equal(800, Inventory.Contains(Stone));
			// Taking 150 empties slot 0 (100) before taking 50 from slot 1.
			Assert.True(Inventory.TryConsume(Stone, 150));
			Assert.Equal(0, Inventory.GetAt(0).Amount);
			Assert.Equal(50, Inventory.GetAt(1).Amount);
		}

		[Fact]
		public void CraftingRecipesArriveAfterTheLimitsMappingAndCraftFromTheStockpileFirst()
		{
			RecordingNetwork.Receive(ClientMessageType.ReceiveCraftingRecipes, b =>
			{
				// The payload is compressed. It holds one limits mapping ("planks" to
				// "woodworker") and then two recipes.
				using (ByteBuilder inner = ByteBuilder.Get())
				{
					inner.WriteVariable(1u);
					inner.Write("planks");
					inner.Write("woodworker");
					inner.WriteVariable(2u);
					// Recipe 1 can be crafted by the player and has no limit type. Recipe 2 is
					// bound to the woodworker and carries research value 1.
					WriteRecipe(inner, 1, Planks, 4, true, null, 0, (Stone, 2), (Coin, 1));
					WriteRecipe(inner, 2, Stone, 1, false, "woodworker", 1, (Planks, 1));
					b.WriteCompressed(inner);
				}
			});
			// The assertions below show that this colony message unlocks recipe 2 and sets its
			// limit to 40.
			RecordingNetwork.Receive(ClientMessageType.ReceiveCraftingRecipesColony, b =>
			{
				b.WriteVariable(1u);
				b.WriteVariable(2u);
				b.WriteVariable(1u);
				b.WriteVariable(2u);
				b.WriteVariable(40);
				b.WriteVariable(100);
			});
			Assert.Equal("woodworker", ToolActionManager.CraftingLimitsLookup["planks"]);
			Assert.Equal(new[] { new RecipeKey(1) }, Crafting.PlayerRecipes);
			Assert.True(Crafting.NPCLimitRecipes["woodworker"].Contains(new RecipeKey(2)));
			Assert.Contains(new RecipeKey(2), Crafting.Unlocked);
			Assert.Equal(40, Crafting.Settings[new RecipeKey(2)].Limit);
			Crafting.Recipe recipe = Crafting.All[new RecipeKey(1)];
			// Requirements that the predicate rejects are wrapped in red: stone passes and coin
			// does not.
			Assert.Equal("Stone (2)\n<color=red>Coin (1)</color>", Crafting.GetRequirementsString(recipe.Requirements, item => item.Type == Stone));

			// Crafting takes from the stockpile first. Of the 2 stone needed, 1 comes from the
			// stockpile (1 to 0) and 1 from the inventory (3 to 2). The coin goes from 1 to 0. The
			// 4 planks end up as the stockpile's dragged items, and with no coin left the recipe
			// no longer has its requirements.
			ReceiveState(new[] { new InventoryItem(Stone, 3), new InventoryItem(Coin, 1) }, (Stone, 1));
			Assert.True(recipe.HasRequirements);
			Assert.True(InventoryStockpileMenu.OnClickCrafting(recipe, false, false));
			Assert.Equal(0, colony.Stockpile.GetAmount(Stone));
			Assert.Equal(2, Inventory.Contains(Stone));
			Assert.Equal(0, Inventory.Contains(Coin));
			Assert.Equal((Planks, 4), (colony.Stockpile.DraggedItems.Type, colony.Stockpile.DraggedItems.Amount));
			Assert.False(recipe.HasRequirements);
		}

		/// <summary>
		/// Writes one recipe in the field order that the crafting handler reads. The requirement
		/// list is a count and then (type, amount) pairs.
		/// </summary>
		static void WriteRecipe(ByteBuilder b, uint key, ushort result, int amount, bool player, string limitType, int research, params (ushort type, int amount)[] requirements)
		{
			b.WriteVariable(key);
			b.Write("recipe" + key);
			b.WriteVariable(1u);
			new ItemTypes.ItemTypeDrops(result, amount).ToBytes(b);
			b.WriteVariable((uint)requirements.Length);
			foreach ((ushort type, int count) in requirements)
			{
				b.WriteVariable(type);
				b.WriteVariable(count);
			}
			b.WriteVariable(research);
			b.WriteVariable(10);
			b.WriteVariable(0);
			b.Write(player);
			b.WriteOptionalString(limitType);
		}

		[Fact]
		public void ScienceAndHappinessMessagesUpdateTheColony()
		{
			RecordingNetwork.Receive(ClientMessageType.ReceiveResearchables, b =>
			{
				// One researchable, key 7, with two conditions. The cycles condition carries 2.5
				// and one requirement of 3 stone. The colonist condition carries nothing after its
				// type byte.
				b.WriteVariable(1u);
				b.WriteVariable(7u);
				b.Write("bronze");
				b.Write("sciences.bronze");
				b.Write("sciences.bronze.description");
				b.Write("bronzeicon");
				b.WriteVariable(2u);
				b.Write((byte)EConditionMessageType.ScientistCycles);
				b.Write(2.5f);
				b.WriteVariable(1u);
				b.WriteVariable(Stone);
				b.WriteVariable(3);
				b.Write((byte)EConditionMessageType.ColonistThreshold);
			});
			RecordingNetwork.Receive(ClientMessageType.ReceiveResearchablesPersonal, b =>
			{
				b.WriteVariable(1u);
				b.WriteVariable(7u);
				b.Write(1.5f);
				b.WriteVariable(0u);
			});
			Researchable researchable = new ScienceKey(7).Researchable;
			Assert.Equal("bronzeicon", researchable.Icon);
			Researchable.CyclesCondition cycles = Assert.IsType<Researchable.CyclesCondition>(researchable.Conditions[0]);
			Assert.Equal(1.5f, cycles.GetDoneCycles(researchable.Key));
			Assert.Equal((Stone, 3), (cycles.Requirements[0].Type, cycles.Requirements[0].Amount));
			Assert.IsType<Researchable.ColonistCountCondition>(researchable.Conditions[1]);

			RecordingNetwork.Receive(ClientMessageType.HappinessUpdate, b =>
			{
				b.WriteVariable((ushort)EHappinessMessageType.ClientUpdate);
				b.Write(12f);
				b.Write(0.5f);
				b.Write(0.25f);
				b.WriteVariable(1u);
				b.WriteVariable(Planks);
				b.Write(0.5f);
				b.Write(0.25f);
				b.WriteVariable(0u);
				b.WriteVariable(1u);
				b.Write(-3f);
				b.Write("Too few beds");
				b.WriteVariable(1u);
				b.Write("Slower work");
			});
			HappinessState happiness = colony.Happiness;
			Assert.True(happiness.IsUIDirty);
			Assert.Equal(12f, happiness.TotalHappiness);
			Assert.True(happiness.TryGetItem(ItemTypes.GetType(Planks), out HappinessItem ration));
			Assert.Equal(0.25f, ration.Reached);
			Assert.Equal(-3f, happiness.MiscCauses[0].Effect);
			Assert.Equal("Slower work", happiness.MiscEffects[0]);
		}

		/// <summary>
		/// Makes an unparented object with a RectTransform and the requested component; callers
		/// reparent it where the hierarchy needs it.
		/// </summary>
		static T Child<T>(string name) where T : Component
		{
			return new GameObject(name, typeof(RectTransform)).AddComponent<T>();
		}

		[Fact]
		public void StatisticsReplyIsDrawnAndFilteredByAmount()
		{
			GameObject root = new GameObject("Statistics", typeof(RectTransform));
			root.SetActive(false);
			InventoryStatistics statistics = root.AddComponent<InventoryStatistics>();
			statistics.UIImage = Child<RawImage>("Graph");
			statistics.UIImage.rectTransform.sizeDelta = new Vector2(40, 20);
			statistics.Scale = Child<TMP_InputField>("Scale");
			statistics.SearchFilterField = Child<TMP_InputField>("Filter");
			statistics.AutoScale = Child<Toggle>("AutoScale");
			statistics.OnlyChanged = Child<Toggle>("OnlyChanged");
			statistics.LinearScaleToggle = Child<Button>("ScaleType");
			Child<TextMeshProUGUI>("ScaleText").transform.SetParent(statistics.LinearScaleToggle.transform);
			statistics.ColonySelectionDropdown = Child<TMP_Dropdown>("Colonies");
			statistics.DataSelectionDropdown = Child<TMP_Dropdown>("Types");
			InventoryStatisticsLegendItem row = Child<InventoryStatisticsLegendItem>("Row");
			row.gameObject.AddComponent<Image>();
			Child<RawImage>("Icon").transform.SetParent(row.transform);
			Child<RawImage>("Swatch").transform.SetParent(row.transform);
			row.ParentMenu = statistics;
			GameObject legend = new GameObject("Legend", typeof(RectTransform));
			legend.SetActive(false);
			ScrollRect scroll = legend.AddComponent<ScrollRect>();
			scroll.viewport = Child<RectTransform>("Viewport");
			scroll.content = Child<RectTransform>("Content");
			statistics.LegendScrollview = legend.AddComponent<InventoryStatisticsScrollview>();
			statistics.LegendScrollview.Prototype = row.gameObject;
			statistics.LegendScrollview.Capacity = 10;
			legend.SetActive(true);
			statistics.LegendSide = Child<InventoryStatisticsLegendSide>("Side");
			statistics.LegendSide.Prototype = row;
			statistics.AxisLeft = Child<InventoryStatisticsAxisLeft>("Axis");
			statistics.AxisLeft.Prototype = Child<TextMeshProUGUI>("Label");
			root.SetActive(true);
			ByteReader request = network.Last(ServerMessageType.StatRequest);
			Assert.Equal((0, colony.ColonyID, "welremex.stockpile"), (request.ReadVariableInt(), request.ReadVariableInt(), request.ReadOptionalString()));

			RecordingNetwork.Receive(ClientMessageType.ReceiveStatistics, b =>
			{
				b.WriteVariable(0);
				b.WriteVariable(5000);
				b.WriteVariable(4);
				b.WriteVariable(1u);
				b.Write("welremex.stockpile");
				b.Write("popup.inventory.stats.stockpile");
				b.Write((byte)Shared.Stats.SharedStatisticsData.DataDefinition.EShownIntegerType.LastSample);
				b.Write((byte)Shared.Stats.SharedStatisticsData.DataDefinition.EGraphSortType.Maximum);
				b.Write((byte)Shared.Stats.SharedStatisticsData.DataDefinition.EScaleType.Linear);
				b.Write(false);
				b.Write(600L);
				b.WriteVariable(0u);
				b.WriteVariable(2u);
				// Stone starts at 10 with deltas +5 and +5, so its last sample is 20. Planks start
				// at 2 with +1 and -1, so theirs is 2. These are the amounts the legend shows
				// under the LastSample setting.
				WriteEntry(b, Stone, 10, 5, 5);
				WriteEntry(b, Planks, 2, 1, -1);
			});
			Engine.Step();
			var entries = statistics.LegendScrollview.Implementation;
			Assert.Equal(2, entries.GetEntryCount());
			Assert.Equal((Stone, 20), (entries.EntryStartEdit(0).IconType, entries.EntryStartEdit(0).VisualAmount));
			Assert.Equal((Planks, 2), (entries.EntryStartEdit(1).IconType, entries.EntryStartEdit(1).VisualAmount));
			Texture2D texture = (Texture2D)statistics.UIImage.texture;
			// At least one pixel that is not black shows the graph was drawn into the texture.
			Assert.Contains(texture.GetPixels32(), pixel => pixel.r + pixel.g + pixel.b > 0);
			// The range 0 to 21 gets guide lines every 4; values outside the range get none.
			Assert.Equal(new[] { "4", "8", "12", "16", "20" }, statistics.AxisLeft.GetComponentsInChildren<TextMeshProUGUI>(false).Select(label => label.text));

			// "<10" keeps planks (2) and drops stone (20), so one legend entry remains.
			statistics.SetFilter("<10");
			Engine.Step();
			Assert.Equal(1, entries.GetEntryCount());
			Assert.Equal(Planks, entries.EntryStartEdit(0).IconType);
		}

		/// <summary>
		/// Writes one statistics entry: the type three times around a null optional string, then
		/// the start value, then a count and the deltas.
		/// </summary>
		static void WriteEntry(ByteBuilder b, ushort type, int start, params int[] deltas)
		{
			b.WriteVariable(type);
			b.WriteOptionalString(null);
			b.WriteVariable(type);
			b.WriteVariable(type);
			b.WriteVariable(start);
			b.WriteVariable((uint)deltas.Length);
			foreach (int delta in deltas)
			{
				b.WriteVariable(delta);
			}
		}
	}
}
