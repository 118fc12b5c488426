/*
 * Client-side logic for the job-placement tool: a static registry maps each EAreaType to a tool
 * description, and the current description decides how hovering and clicking behave. Area tools
 * mark 2.5D farm plots, block tools place a single job block, construction area tools mark 3D
 * digger or builder volumes, and ServerMinMaxBlocksTool applies limits the server sends. Hover and
 * click share static state: selectionA is the first corner, selectionB is the corner under the
 * cursor, isValid holds the last hover verdict, and selectionObject is the box drawn through an
 * AreaTracker hook. OnRightClick runs OnHover first so isValid matches the clicked spot. The first
 * click sets selectionA, and a later valid click creates the area through AreaTracker.MakeArea and
 * then calls ClearSelection.
 */
using System;
using System.Collections.Generic;
using Welremex.AI.Areas;
using Welremex.JSON;
using Welremex.UI.Localization;
using Shared;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using static ModLoader;

namespace Welremex.Tools
{
	using Color = UnityEngine.Color;

	[ModManager]
	public static partial class ToolJobs
	{
		/// <summary>
		/// Registers RegisterSelectionToRender, so the selection box is added to the extra areas
		/// each time AreaTracker gathers them.
		/// </summary>
		static ToolJobs ()
		{
			AreaTracker.OnGatherExtraAreas.Add(RegisterSelectionToRender);
		}

		/// <summary>
		/// Common base of every tool. SetSelectionCommon translates TranslationKey to form the
		/// first line of the selection text.
		/// </summary>
		public interface IToolDescription
		{
			string TranslationKey { get; }
		}

		public partial class AreaTool : IAreaTool
		{
			public string TranslationKey { get; }
			public string AreaKey { get; }
			/// <summary>
			/// Set once by a constructor according to ESizeCheckKind. OnHover calls its
			/// CheckHoverValidity whenever the selected box changes.
			/// </summary>
			public IAreaSizeChecker SizeChecker { get; }

			/// <summary>
			/// Overload for the Standard and Forest kinds. Forest ignores allowedBlocks because
			/// ForesterSizeChecker has its own list, which is why the registry passes null for
			/// forest tools.
			/// </summary>
			public AreaTool(string translationKey, string areaKey, ESizeCheckKind sizeCheckKind, string[] allowedBlocks)
			{
				TranslationKey = translationKey;
				AreaKey = areaKey;
				switch (sizeCheckKind)
				{
					case ESizeCheckKind.Standard:
						SizeChecker = new StandardFarmSizeChecker(allowedBlocks);
						break;
					case ESizeCheckKind.Forest:
						SizeChecker = new ForesterSizeChecker();
						break;
					default:
						Log.WriteError("Unsupported size checker " + sizeCheckKind + ", falling back to standard");
						// Jumps into the Standard branch, so an unknown kind still leaves
						// SizeChecker non-null.
						goto case ESizeCheckKind.Standard;
				}
			}

			/// <summary>
			/// Overload for the BlockFarm kind, which takes per-farm column limits. Any other kind
			/// is logged and then handled as BlockFarm, so minColumns and maxColumns are still
			/// used.
			/// </summary>
			public AreaTool(string translationKey, string areaKey, ESizeCheckKind sizeCheckKind, int minColumns, int maxColumns, string[] allowedBlocks)
			{
				TranslationKey = translationKey;
				AreaKey = areaKey;
				switch (sizeCheckKind)
				{
					case ESizeCheckKind.BlockFarm:
						SizeChecker = new BlockFarmSizeChecker(allowedBlocks, minColumns, maxColumns);
						break;
					default:
						Log.WriteError("Unsupported size checker " + sizeCheckKind + ", falling back to standard");
						goto case ESizeCheckKind.BlockFarm;
				}
			}

			/// <summary>
			/// Walks a column of block type ids from the bottom and tests each group of three
			/// stacked cells. The lowest cell must be fertile, the top cell must not block pathing,
			/// and the name of the middle cell must appear in allowedTypes (ordinal, case-sensitive
			/// comparison). Returns true at the first matching group. Example: with
			/// {"air","wheatstage1"}, fertile soil followed by two air cells matches on "air". An
			/// empty allowedTypes array always gives false.
			/// </summary>
			private unsafe static bool CheckColumnCommon(ushort* yTypes, int sizeY, string[] allowedTypes)
			{
				for (int dY = 0; dY < sizeY; dY++)
				{
					ushort toolTypes = yTypes[dY];
					ushort fertileTypes = yTypes[dY + 1];
					ushort airTypes = yTypes[dY + 2];
					// Both cheap type checks must pass before the name is looked up, so names are
					// fetched only for candidate cells.
					if (!ItemTypes.GetType(airTypes).BlocksPathing && ItemTypes.GetType(toolTypes).IsFertile)
					{
						string fertileName = ItemTypes.IndexLookup.GetName(fertileTypes);
						for (int i = 0; i < allowedTypes.Length; i++)
						{
							if (String.Equals(allowedTypes[i], fertileName, StringComparison.Ordinal))
							{
								return true;
							}
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Checker for ordinary crop fields, where every column of the box counts. It passes
			/// itself, together with the box and sizes, to CheckCommon.
			/// </summary>
			private class StandardFarmSizeChecker : IAreaSizeChecker
			{
				private string[] AllowedBlockNames { get; }

				public StandardFarmSizeChecker(string[] allowedBlockNames)
				{
					AllowedBlockNames = allowedBlockNames;
				}

				/// <summary>
				/// Fixed limits: surface area 20 to 100, box height up to 3, and at least 20
				/// farmable columns.
				/// </summary>
				public int MaxSurfaceArea => 100;
				public int MinSurfaceArea => 20;
				public int MaxBoxHeight => 3;
				public int MinFarmableColumns => 20;

				public bool CheckHoverValidity(BoundsInt box, int sizeX, int sizeY, int sizeZ)
				{
					return CheckCommon(this, box, sizeX, sizeY, sizeZ);
				}

				public unsafe bool IsGoodColumn(ushort* yTypes, int sizeY)
				{
					return CheckColumnCommon(yTypes, sizeY, AllowedBlockNames);
				}

				public bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ)
				{
					return true;
				}
			}

			/// <summary>
			/// Checker for farms that use only every second column along X and along Z. The column
			/// range comes from the registry entry, for example 8 to 12 for berries and 4 to 8 for
			/// beehives.
			/// </summary>
			private class BlockFarmSizeChecker : IAreaSizeChecker
			{
				public string[] AllowedBlockNames { get; }
				public int MaxSurfaceArea => 100;
				public int MinSurfaceArea => 2;
				public int MaxBoxHeight => 3;
				public int MinFarmableColumns { get; }
				public int MaxFarmableColumns { get; }

				public BlockFarmSizeChecker(string[] allowedNames, int min, int max)
				{
					AllowedBlockNames = allowedNames;
					MinFarmableColumns = min;
					MaxFarmableColumns = max;
				}

				public bool CheckHoverValidity(BoundsInt box, int sizeX, int sizeY, int sizeZ)
				{
					// Counts the columns at even offsets, which is ceil(sizeX/2) * ceil(sizeZ/2).
					// Example: 5x5 gives 3*3=9, inside an 8-12 range. 3x3 gives 4, which is too
					// small. 7x7 gives 16, which is too large.
					int farmableColumns = (sizeX + 1) / 2 * ((sizeZ + 1) / 2);

					// The column range is checked before CheckCommon, so a box of the wrong size
					// shows red with a message and skips the per-column checks.
					if (farmableColumns < MinFarmableColumns)
					{
						SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toosmall"));
						return false;
					}
					else if (farmableColumns > MaxFarmableColumns)
					{
						SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toolarge"));
						return false;
					}

					// When the column count is in range, CheckCommon alone decides the result.
					if (!CheckCommon(this, box, sizeX, sizeY, sizeZ))
					{
						return false;
					}

					return true;
				}

				public bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ)
				{
					// Even offsets from box.min (0, 2, 4, …), which matches the count in
					// CheckHoverValidity.
					return (dX % 2 == 0 && dZ % 2 == 0);
				}

				public unsafe bool IsGoodColumn(ushort* yTypes, int sizeY)
				{
					return CheckColumnCommon(yTypes, sizeY, AllowedBlockNames);
				}
			}

			/// <summary>
			/// Checker for tree plots. It uses its own fixed list of allowed block names and
			/// ignores the list passed to AreaTool.
			/// </summary>
			private class ForesterSizeChecker : IAreaSizeChecker
			{
				public string[] AllowedBlockNames { get; } = new string[]
				{
					"air",
					"logtemperate"
				};

				public int MaxSurfaceArea => 100;
				public int MinSurfaceArea => 20;
				public int MaxBoxHeight => 3;
				public int MinFarmableColumns => 3;

				public bool CheckHoverValidity(BoundsInt box, int sizeX, int sizeY, int sizeZ)
				{
					// Requires a footprint of at least 3x3. Anything narrower gets the "too
					// narrow" message before the area test.
					if (sizeX < 3 || sizeZ < 3)
					{
						SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toonarrow"));
						return false;
					}
					// Counts whole 3x3 cells. Example: 7x7 gives 2*2=4, which passes the minimum
					// of 3. 6x3 gives 2*1=2, which is too small.
					if (sizeX / 3 * (sizeZ / 3) < MinFarmableColumns)
					{
						SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toosmall"));
						return false;
					}

					if (!CheckCommon(this, box, sizeX, sizeY, sizeZ))
					{
						return false;
					}

					return true;
				}

				/// <summary>
				/// Used offsets are 1, 4, 7, and so on, the centre of each 3-wide cell. A 7-wide
				/// box yields offsets 1 and 4 on that axis.
				/// </summary>
				public bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ)
				{
					// (>2)%3=1, so every third column gets trees
					return dX != box.max.x - box.min.x + 1 && dZ != box.max.z - box.min.z + 1 && dX % 3 == 1 && dZ % 3 == 1;
				}

				public unsafe bool IsGoodColumn(ushort* yTypes, int sizeY)
				{
					return CheckColumnCommon(yTypes, sizeY, AllowedBlockNames);
				}
			}

			/// <summary>
			/// Chooses the checker in the AreaTool constructors. BlockFarm is handled only by the
			/// overload that takes column limits, and the other overload handles only Standard and
			/// Forest.
			/// </summary>
			public enum ESizeCheckKind
			{
				Standard,
				BlockFarm,
				Forest
			}
		}

		/// <summary>
		/// Returned by CanPlaceConstructionJob. BlockTool.OnHover turns each value into a colour
		/// and, for NoJobNearby and InsideArea, a message.
		/// </summary>
		private enum ECanPlaceConstructionJobResult
		{
			CantStandAt,
			NoJobNearby,
			Success,
			InsideArea,
		}

		/// <summary>
		/// Returned by IsWaterNear. It maps to colours in BlockTool.OnHover the same way as the
		/// construction result.
		/// </summary>
		private enum ECanPlaceWaterGathererJobResult
		{
			CantStandAt,
			NoWaterNearby,
			Success
		}

		/// <summary>
		/// Tool that places one job block. HoverType chooses which placement test colours the
		/// preview.
		/// </summary>
		public class BlockTool : IBlockTool
		{
			public string TranslationKey { get; }
			public string BlockName { get; }
			public EBlockToolHoverType HoverType { get; }

			public BlockTool(string translationKey, string blockName, EBlockToolHoverType hoverType)
			{
				TranslationKey = translationKey;
				BlockName = blockName;
				HoverType = hoverType;
			}

			/// <summary>
			/// Only rotatable blocks are tested: they get a placement test and a green or red
			/// rotation preview. Non-rotatable blocks return true at once with no highlight, so
			/// OnRightClick will place them at any hit block.
			/// </summary>
			public bool OnHover(Vector3Int location)
			{
				if (ItemTypes.GetType(BlockName).IsRotatable)
				{
					bool green;

					switch (HoverType)
					{
						case EBlockToolHoverType.GreenIfWaterNear:
						{
							ECanPlaceWaterGathererJobResult result = IsWaterNear(location);
							switch (result)
							{
								case ECanPlaceWaterGathererJobResult.CantStandAt:
									green = false;
									break;
								case ECanPlaceWaterGathererJobResult.NoWaterNearby:
									// A zero size makes SetSelection2D show only the tool name and
									// this message.
									SetSelection2D(Color.white, 0, 0, Locale.GetTranslation("popup.tooljob.nowaternearby"));
									green = false;
									break;
								case ECanPlaceWaterGathererJobResult.Success:
									green = true;
									break;
								default:
									Log.WriteWarning("Unexpected ECanPlaceWaterGathererJobResult " + result);
									// Returns before OnHoverRotatable, so the preview colour is
									// not updated for an unknown result.
									return false;
							}
							break;
						}
						case EBlockToolHoverType.GreenIfMineable:
						{
							green = IsMineable(location);
							break;
						}
						case EBlockToolHoverType.GreenIfNPCCanStand:
						{
							green = NPCStandBlockFitsAt(location);
							break;
						}
						case EBlockToolHoverType.GreenIfConstructionNear:
						{
							ECanPlaceConstructionJobResult result = CanPlaceConstructionJob(location);
							switch (result)
							{
								case ECanPlaceConstructionJobResult.CantStandAt:
									green = false;
									break;
								case ECanPlaceConstructionJobResult.NoJobNearby:
									SetSelection2D(Color.white, 0, 0, Locale.GetTranslation("popup.tooljob.noconstructionareanearby"));
									green = false;
									break;
								case ECanPlaceConstructionJobResult.Success:
									green = true;
									break;
								case ECanPlaceConstructionJobResult.InsideArea:
									SetSelection2D(Color.white, 0, 0, Locale.GetTranslation("popup.tooljob.insidearea"));
									green = false;
									break;
								default:
									Log.WriteWarning("Unexpected construction job result: " + result);
									return false;
							}
							break;
						}
						// Any hover type without a case is treated as invalid.
						default:
							green = false;
							break;
					}

					Rotating.OnHoverRotatable(location, green ? Color.green : Color.red);
					return green;
				}
				return true;
			}

			public enum EBlockToolHoverType
			{
				GreenIfNPCCanStand,
				GreenIfMineable,
				GreenIfConstructionNear,
				GreenIfWaterNear
			}
		}

		/// <summary>
		/// Tool for a 3D digger or builder volume. On commit, GetJobJSON supplies the data attached
		/// to the "welremex.constructionarea" area.
		/// </summary>
		public class ConstructionAreaTool : IConstructionAreaTool
		{
			public string TranslationKey { get; }
			public string ConstructionType { get; }
			public EConstructionKind Kind { get; }
			public int RequestedItemCount { get; }
			public EAreaItemSelectionFilter FilterType { get; }

			public enum EConstructionKind
			{
				Digger,
				DiggerSpecial,
				Builder
			}

			/// <summary>
			/// A requestedItems value of 0 means no item list goes into the job JSON. FilterType is
			/// exposed through IConstructionAreaTool.
			/// </summary>
			public ConstructionAreaTool(string translationKey, string constructionType, EConstructionKind kind, int requestedItems = 0, EAreaItemSelectionFilter filterType = EAreaItemSelectionFilter.None)
			{
				TranslationKey = translationKey;
				Kind = kind;
				ConstructionType = constructionType;
				RequestedItemCount = requestedItems;
				FilterType = filterType;
			}

			/// <summary>
			/// The voxel limit comes from the active colony. With no colony the limit is 0, so
			/// every box reports too large. Kinds other than Digger and Builder return false at
			/// once and leave the selection text unchanged.
			/// </summary>
			public bool OnHover(BoundsInt box)
			{
				int limit;
				Colony colony = GameManager.WorldContext.ActiveColony;
				switch (Kind)
				{
					case EConstructionKind.Digger:
						limit = colony?.DiggerVoxelLimit ?? 0;
						break;
					case EConstructionKind.Builder:
						limit = colony?.BuilderVoxelLimit ?? 0;
						break;
					default:
						return false;
				}
				// The overlap test runs first, so a box that both overlaps an area and is too
				// large reports only the overlap.
				if (AreaTracker.Intersects(box))
				{
					SetSelection3D(Color.red, box.Size.x + 1, box.Size.y + 1, box.Size.z + 1, Locale.GetTranslation("popup.tooljob.coversarea"));
					return false;
				}
				// BoundsInt.Size is max minus min, so adding 1 gives the inclusive voxel count.
				// Example: min (0,0,0) and max (4,1,2) give 5*2*3 = 30 voxels, which is compared
				// against the limit.
				if ((box.Size.x + 1) * (box.Size.y + 1) * (box.Size.z + 1) > limit)
				{
					SetSelection3D(Color.red, box.Size.x + 1, box.Size.y + 1, box.Size.z + 1, Locale.GetTranslation("popup.tooljob.toolarge"));
					return false;
				}

				// With empty text, SetSelection3D shows the tool name, the dimensions and the
				// volume.
				SetSelection3D(Color.green, box.Size.x + 1, box.Size.y + 1, box.Size.z + 1, "");
				return true;
			}

			/// <summary>
			/// Digger corners use the hit voxel, the block that will be removed. Other kinds use
			/// the build voxel in front of the hit face.
			/// </summary>
			public Vector3Int GetRelevantLocation(Vector3Int buildLocation, Vector3Int hitLocation)
			{
				switch (Kind)
				{
					case EConstructionKind.Digger:
						return hitLocation;
					default:
						return buildLocation;
				}
			}

			/// <summary>
			/// Builds {"constructionType": …} and, when items are requested, a "selectedTypes"
			/// array taken from the static SelectedItems. If the count does not equal
			/// RequestedItemCount it throws, and the exception reaches OnRightClick before MakeArea
			/// runs.
			/// </summary>
			public JSONNode GetJobJSON()
			{
				JSONNode node = new JSONNode(NodeType.Object);
				node.SetAs("constructionType", ConstructionType);
				if (RequestedItemCount > 0)
				{
					if (RequestedItemCount != SelectedItems.Count)
					{
						throw new InvalidOperationException("Expected " + RequestedItemCount + " items, got " + SelectedItems.Count);
					}
					JSONNode arrayNode = new JSONNode(NodeType.Array);
					foreach (string item in SelectedItems)
					{
						arrayNode.AddToArray(new JSONNode(item));
					}
					node.SetAs("selectedTypes", arrayNode);
				}
				return node;
			}
		}

		/// <summary>
		/// Per-farm placement rules. IsGoodColumn receives a pointer to sizeY block type ids for
		/// one column of the box.
		/// </summary>
		public interface IAreaSizeChecker
		{
			int MaxSurfaceArea { get; }
			int MinSurfaceArea { get; }
			int MaxBoxHeight { get; }
			int MinFarmableColumns { get; }

			bool CheckHoverValidity(BoundsInt box, int x, int y, int z);
			bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ);

			unsafe bool IsGoodColumn(ushort* column, int sizeY);
		}

		public interface IAreaTool : IToolDescription
		{
			string AreaKey { get; }
			IAreaSizeChecker SizeChecker { get; }
		}

		public interface IBlockTool : IToolDescription
		{
			string BlockName { get; }
			bool OnHover(Vector3Int location);
		}

		public interface IConstructionAreaTool : IToolDescription
		{
			/// <summary>
			/// Chooses which voxel, hit or build, serves as the corner for both hover and click.
			/// </summary>
			Vector3Int GetRelevantLocation(Vector3Int buildLocation, Vector3Int hitLocation);

			/// <summary>
			/// Returns whether or not the box is overlapping with any existing areas and if the size is valid.
			/// </summary>
			bool OnHover(BoundsInt box);

			JSONNode GetJobJSON();
			int RequestedItemCount { get; }
			EAreaItemSelectionFilter FilterType { get; }
		}

		/// <summary>
		/// Placeholder tool with an empty key. Reset selects it, and so does a finished OneAreaOnly
		/// server tool. OnHover marks it invalid, and a right-click opens the ToolJob popup.
		/// </summary>
		public class NoTool : IToolDescription
		{
			public string TranslationKey => "";
		}

		/// <summary>
		/// Area tool whose limits come from a server message. It has no size checker, and OnHover
		/// compares the box against these fields directly.
		/// </summary>
		public class ServerMinMaxBlocksTool : IToolDescription
		{
			public string TranslationKey { get; }
			public string AreaKey { get; }
			public int Minimum3DBlockCount { get; }
			public int Maximum3DBlockCount { get; }
			public int Minimum2DBlockCount { get; }
			public int Maximum2DBlockCount { get; }
			public int MinimumHeight { get; }
			public int MaximumHeight { get; }
			public bool OneAreaOnly { get; }
			public JSONNode JSONData { get; }

			/// <summary>
			/// Reads fields in a fixed order: translation key, area key, 2D min/max, 3D min/max,
			/// height min/max, the one-area flag, and then an optional JSON payload behind a bool
			/// flag. This order must match what the server writes.
			/// </summary>
			public ServerMinMaxBlocksTool(ByteReader data)
			{
				TranslationKey = data.ReadString();
				AreaKey = data.ReadString();
				Minimum2DBlockCount = data.ReadVariableInt();
				Maximum2DBlockCount = data.ReadVariableInt();
				Minimum3DBlockCount = data.ReadVariableInt();
				Maximum3DBlockCount = data.ReadVariableInt();
				MinimumHeight = data.ReadVariableInt();
				MaximumHeight = data.ReadVariableInt();
				OneAreaOnly = data.ReadBool();
				// The AtEnd check lets a message without the trailing flag still parse. JSONData
				// is then null, and OnRightClick uses the MakeArea overload without data.
				if (!data.AtEnd && data.ReadBool())
				{
					JSONData = data.ReadJSON();
				}
				else
				{
					JSONData = null;
				}
			}
		}

		/// <summary>
		/// First corner. invalidPos means no selection has been started.
		/// </summary>
		private static Vector3Int selectionA;
		/// <summary>
		/// Corner under the cursor, updated only by OnHover. ClearSelection leaves it unchanged.
		/// </summary>
		private static Vector3Int selectionB;
		/// <summary>
		/// Item names written into the construction job JSON. The count must equal
		/// RequestedItemCount when the area is committed.
		/// </summary>
		public static List<string> SelectedItems { get; } = new List<string>();
		/// <summary>
		/// Time of the last clear. OnLeftClick ignores clicks for 0.25 seconds after it.
		/// </summary>
		private static double lastClear;
		/// <summary>
		/// Selection box handed to the renderer, but only while isActive is set. It is rebuilt
		/// whenever the hovered box changes.
		/// </summary>
		private static Area selectionObject;
		/// <summary>
		/// Verdict of the last hover check. Right-click commits only when it is true, which is why
		/// OnRightClick calls OnHover first.
		/// </summary>
		private static bool isValid;

		/// <summary>
		/// Type tests on this value choose the branch taken in OnHover and OnRightClick.
		/// </summary>
		public static IToolDescription CurrentAreaDescription { get; private set; }

		/// <summary>
		/// Registry of all tools. Each farm entry lists its allowed block names including "air"
		/// and, for BlockFarm, its column range. Reset and OnRightClick index this registry by
		/// EAreaType.None and ConstructionJob, so those entries must exist or the indexer throws.
		/// </summary>
		public static Dictionary<EAreaType, IToolDescription> AreaDescriptions { get; } = new Dictionary<EAreaType, IToolDescription>
		{
			{ EAreaType.BerryFarm, new AreaTool("popup.tooljob.berryfarmertool", "welremex.berryfarm", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "berrybush"}) },
			{ EAreaType.FishFarm, new AreaTool("popup.tooljob.fishfarmertool", "welremex.fishfarm", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "fishtank"}) },
			{ EAreaType.Beekeeper, new AreaTool("popup.tooljob.beekeepertool", "welremex.beekeeperfarm", AreaTool.ESizeCheckKind.BlockFarm, 4, 8, new [] {"air", "beehive"}) },
			{ EAreaType.ChickenFarmer, new AreaTool("popup.tooljob.chickenfarmertool", "welremex.chickenfarm", AreaTool.ESizeCheckKind.BlockFarm, 4, 8, new [] {"air", "chickencoop"}) },
			{ EAreaType.TeaFarmer, new AreaTool("popup.tooljob.teafarmertool", "welremex.teafarmer", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "leavesgreenlight"}) },
			{ EAreaType.SilkWormFarmer, new AreaTool("popup.tooljob.silkwormfarmertool", "welremex.silkwormfarmer", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "leavesgreendark"}) },
			{ EAreaType.CoffeebeanFarm, new AreaTool("popup.tooljob.coffeebeanfarmertool", "welremex.coffeebeanfarm", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "leavesgreendark"}) },
			{ EAreaType.CacaoFarm, new AreaTool("popup.tooljob.cacaofarmertool", "welremex.cacaofarm", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "cacaoplant"}) },
			{ EAreaType.VanillaFarm, new AreaTool("popup.tooljob.vanillafarmertool", "welremex.vanillafarm", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "leavesgreenlight"}) },
			{ EAreaType.BananaFarm, new AreaTool("popup.tooljob.bananatool", "welremex.bananafarm", AreaTool.ESizeCheckKind.BlockFarm, 8, 12, new [] {"air", "bananatree"}) },
			{ EAreaType.FlaxFarm, new AreaTool("popup.tooljob.flaxfarmertool", "welremex.flaxfarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "flaxstage1", "flaxstage2"}) },
			{ EAreaType.PotatoFarmer, new AreaTool("popup.tooljob.potatotool", "welremex.potatofarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "potatostage1", "potatostage2"}) },
			{ EAreaType.TomatoFarmer, new AreaTool("popup.tooljob.tomatotool", "welremex.tomatofarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "tomatostage1", "tomatostage2"}) },
			{ EAreaType.CottonFarmer, new AreaTool("popup.tooljob.cottontool", "welremex.cottonfarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "cottonstage1", "cottonstage2"}) },
			{ EAreaType.CassavaFarm, new AreaTool("popup.tooljob.cassavatool", "welremex.cassavafarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "cassavastage1", "cassavastage2"}) },
			{ EAreaType.PapyrusFarm, new AreaTool("popup.tooljob.papyrustool", "welremex.papyrusfarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "papyrusstage1", "papyrusstage2"}) },
			{ EAreaType.SugarcaneFarm, new AreaTool("popup.tooljob.sugarcanetool", "welremex.sugarcanefarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "sugarcanestage1", "sugarcanestage2"}) },
			{ EAreaType.Forestry, new AreaTool("popup.tooljob.forestertool", "welremex.temperateforest", AreaTool.ESizeCheckKind.Forest, null) },
			{ EAreaType.OliveFarmer, new AreaTool("popup.tooljob.olivefarmertool", "welremex.olivefarmer", AreaTool.ESizeCheckKind.Forest, null) },
			{ EAreaType.GuardDayBow, new BlockTool("popup.tooljob.jobbowday", "guardbowdayjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardDayCrossbow, new BlockTool("popup.tooljob.jobcrossbowday", "guardcrossbowdayjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardDayMatchlock, new BlockTool("popup.tooljob.jobmatchlockday", "guardmatchlockdayjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardDaySlinger, new BlockTool("popup.tooljob.jobslingerday", "guardslingerdayjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardNightBow, new BlockTool("popup.tooljob.jobbownight", "guardbownightjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardNightCrossbow, new BlockTool("popup.tooljob.jobcrossbownight", "guardcrossbownightjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardNightMatchlock, new BlockTool("popup.tooljob.jobmatchlocknight", "guardmatchlocknightjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.GuardNightSlinger, new BlockTool("popup.tooljob.jobslingernight", "guardslingernightjob", BlockTool.EBlockToolHoverType.GreenIfNPCCanStand) },
			{ EAreaType.WaterGatherer, new BlockTool("popup.tooljob.watergatherertool", "watergathererjob", BlockTool.EBlockToolHoverType.GreenIfWaterNear) },
			{ EAreaType.Fisherman, new BlockTool("popup.tooljob.fishermantool", "fishermanjob", BlockTool.EBlockToolHoverType.GreenIfWaterNear) },
			{ EAreaType.WheatFarm, new AreaTool("popup.tooljob.wheatfarmertool", "welremex.wheatfarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "wheatstage1", "wheatstage2", "wheatstage3"}) },
			{ EAreaType.AlkanetFarm, new AreaTool("popup.tooljob.alkanetfarmertool", "welremex.alkanetfarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "alkanetstage1", "alkanetstage2"}) },
			{ EAreaType.HollyhockFarm, new AreaTool("popup.tooljob.hollyhockfarmertool", "welremex.hollyhockfarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "hollyhockstage1", "hollyhockstage2"}) },
			{ EAreaType.WolfsbaneFarm, new AreaTool("popup.tooljob.wolfsbanefarmertool", "welremex.wolfsbanefarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "wolfsbanestage1", "wolfsbanestage2"}) },
			{ EAreaType.BarleyFarmer, new AreaTool("popup.tooljob.barleyfarmertool", "welremex.barleyfarmer", AreaTool.ESizeCheckKind.Standard, new [] {"air", "barleystage1", "barleystage2"}) },
			{ EAreaType.CabbageFarmer, new AreaTool("popup.tooljob.cabbagefarmertool", "welremex.cabbagefarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "cabbagestage1", "cabbagestage2"}) },
			{ EAreaType.RiceFarmer, new AreaTool("popup.tooljob.ricefarmertool", "welremex.ricefarm", AreaTool.ESizeCheckKind.Standard, new [] {"air", "ricestage1", "ricestage2"}) },
			{ EAreaType.Mine, new BlockTool("popup.tooljob.minertool", "minerjob", BlockTool.EBlockToolHoverType.GreenIfMineable) },
			{ EAreaType.ConstructionJob, new BlockTool("popup.tooljob.constructionjob", "constructionjob", BlockTool.EBlockToolHoverType.GreenIfConstructionNear) },
			{ EAreaType.None, new NoTool() },
			{ EAreaType.DiggerArea, new ConstructionAreaTool("popup.tooljob.diggerarea", "welremex.digger", ConstructionAreaTool.EConstructionKind.Digger) },
			{ EAreaType.BuilderArea, new ConstructionAreaTool("popup.tooljob.builderarea", "welremex.builder", ConstructionAreaTool.EConstructionKind.Builder, 1, EAreaItemSelectionFilter.ComboBuildable) },
			{ EAreaType.DiggerSpecial, new ConstructionAreaTool("popup.tooljob.diggerspecial", "welremex.diggerspecial", ConstructionAreaTool.EConstructionKind.Digger, 1, EAreaItemSelectionFilter.ComboDiggable) },
		};

		/// <summary>
		/// Exposes lastClear so other code can read or move the click-debounce time.
		/// </summary>
		public static double LastClear
		{
			get
			{
				return lastClear;
			}
			set
			{
				lastClear = value;
			}
		}

		/// <summary>
		/// Reads a command id. For MinMaxBlocks it builds a ServerMinMaxBlocksTool from the rest of
		/// the reader and makes it current. Other ids are ignored, and the rest of the message is
		/// left unread.
		/// </summary>
		public static void OnServerTool(ByteReader reader)
		{
			ECommandToolServerType serverCommand = (ECommandToolServerType) reader.ReadVariableInt();
			switch (serverCommand)
			{
				case ECommandToolServerType.MinMaxBlocks:
					Inventory.Select(-2);
					SetAreaType(new ServerMinMaxBlocksTool(reader));
					break;
			}
		}

		/// <summary>
		/// Adds the selection box only while it is active, so a cleared or reset selection
		/// disappears from the rendered areas.
		/// </summary>
		private static void RegisterSelectionToRender(ref Welremex.Collections.StructList<Area> areas)
		{
			if (selectionObject.isActive)
			{
				areas.Add(selectionObject);
			}
		}

		/// <summary>
		/// The NPC debug bar is a stretched cube. A zero midpoint doubles as "nothing to draw".
		/// </summary>
		private static UnityEngine.Vector3 NPCDebugMiddle;
		private static UnityEngine.Vector3 NPCDebugScale;
		private static UnityEngine.Quaternion NPCDebugRotation;
		private static UnityEngine.Material NPCDebugMaterial;
		private static int LastHeldToolJobFrame = -1;

		/// <summary>
		/// Creates the material on first use only. Discards a leading int, then reads the end and
		/// start blocks, with the end raised half a block. Example: start (0,0,0) and end block
		/// (4,0,0) give end (4,0.5,0), midpoint (2,0.25,0) and length about 4.03, so the scale
		/// along z is about 4.53.
		/// </summary>
		public static void OnNPCDebug(ByteReader reader)
		{
			if (NPCDebugMaterial == null)
			{
				NPCDebugMaterial = new UnityEngine.Material(GameManager.Instance.PBSSimpleTransparent);
				NPCDebugMaterial.SetColor("_SelectionAlbedo", new UnityEngine.Color(1f, 1f, 1f));
			}
			reader.ReadVariableInt();
			UnityEngine.Vector3 end = reader.ReadVector3Int().Vector + new UnityEngine.Vector3(0f, 0.5f, 0f);
			UnityEngine.Vector3 start = reader.ReadVector3Int().Vector;
			UnityEngine.Vector3 diff = end - start;
			NPCDebugMiddle = start + (diff * 0.5f);
			// Points the cube's z axis along the segment, so scaling z stretches it from start to
			// end.
			NPCDebugRotation = UnityEngine.Quaternion.LookRotation(diff, UnityEngine.Vector3.forward);
			// The extra 0.5 makes the bar overhang each end by 0.25.
			NPCDebugScale = new UnityEngine.Vector3(0.3f, 0.3f, diff.magnitude + 0.5f);
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "draw_on_npc_debug")]
		private static void OnNPCUpdate()
		{
			// Drawn every frame while a bar is set. RealToFake converts the world midpoint into
			// the shifted rendering space.
			if (NPCDebugMiddle != UnityEngine.Vector3.zero)
			{
				UnityEngine.Graphics.DrawMesh(GameManager.Instance.UnityCube, UnityEngine.Matrix4x4.TRS(FloatingOrigin.RealToFake(NPCDebugMiddle), NPCDebugRotation, NPCDebugScale), NPCDebugMaterial, 0);
			}
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "reset_npc_debug")]
		private static void OnNPCReset()
		{
			// Clearing the bar on the main menu keeps it from carrying into the next world.
			NPCDebugMiddle = UnityEngine.Vector3.zero;
		}

		/// <summary>
		/// Swaps only the tool. The current selection corners and isValid stay as they are.
		/// </summary>
		public static void SetAreaType(IToolDescription type)
		{
			CurrentAreaDescription = type;
		}

		/// <summary>
		/// Returns the corner-normalised box, or an invalid box when either corner is unset.
		/// </summary>
		public static BoundsInt SelectionBounds
		{
			get
			{
				if (!selectionA.IsValid || !selectionB.IsValid)
				{
					return new BoundsInt(Vector3Int.invalidPos, Vector3Int.invalidPos);
				}

				return new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
			}
		}

		/// <summary>
		/// Returns to NoTool and clears all selection state. Setting lastClear to 0 stops the next
		/// left click from being debounced.
		/// </summary>
		public static void Reset()
		{
			SetAreaType(AreaDescriptions[EAreaType.None]);
			selectionA = Vector3Int.invalidPos;
			selectionB = Vector3Int.invalidPos;
			lastClear = 0;
			selectionObject.isActive = false;
			isValid = false;
		}

		/// <summary>
		/// Handles a left click in priority order: cancel an open selection, debounce right after a
		/// clear, dismiss the NPC debug bar, handle blocks flagged warnRemoval, open an existing
		/// area, and otherwise open the ToolJob popup. Every path except warnRemoval marks the
		/// click as consumed by UI.
		/// </summary>
		public static void OnLeftClick(PlayerClickedData data)
		{
			if (selectionA.IsValid)
			{
				ClearSelection();
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				return;
			}

			// Example: a clear at 10.00 s swallows a click at 10.20 s, while a click at 10.30 s
			// goes through.
			if (Time.SecondsSinceStartDoubleThisFrame - lastClear < 0.25)
			{
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				return;
			}

			if (NPCDebugMiddle != UnityEngine.Vector3.zero)
			{
				NPCDebugMiddle = UnityEngine.Vector3.zero;
				// Dismissing the bar also starts the debounce, so a quick second click is
				// swallowed.
				lastClear = Time.SecondsSinceStartDoubleThisFrame;
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				return;
			}

			float playerBuildDistance = ServerProvidedSettings.Instance.BuildDistance;
			if (data.HitType == PlayerClickedData.EHitType.Block)
			{
				// When a block was hit, the area search stops just past it, so areas behind the
				// block are not picked.
				playerBuildDistance = data.GetDistanceToHit() + 0.5f;
				JSONNode node = ItemTypes.GetType(data.GetVoxelHit().TypeHit).CustomDataNode;
				// The flag defaults to false when the block has no custom data or the key is
				// missing.
				if (node != null && node.GetAsOrDefault("warnRemoval", false))
				{
					ToolActionManager.Implementations.OnHit.OnSpecialBlockRemoval(data);
					return;
				}
			}

			data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
			if (AreaTracker.TryHighlightArea(data.PlayerEyePosition, data.PlayerAimDirection, playerBuildDistance, out BoundsInt areaBounds))
			{
				PopupAreaSelection.SetArea(areaBounds);
				ManagementObject.ActivatePopup("AreaSelection");
				return;
			}

			ManagementObject.ActivatePopup("ToolJob");
		}

		/// <summary>
		/// Updates preview, text and isValid for the current tool. For box tools, selectionB
		/// follows the cursor once selectionA is set. The checks rerun only when the box changes,
		/// so isValid otherwise keeps its earlier value.
		/// </summary>
		public static void OnHover(Vector3Int voxelBuild, Vector3Int voxelHit, bool didHit = true)
		{
			if (CurrentAreaDescription is IAreaTool areaDescription)
			{
				// Before the first corner is set, only the tool name is shown.
				if (!selectionA.IsValid)
				{
					SetSelection2HalfD(Color.white, 0, 0, 0, "");
					return;
				}

				// A miss hides the size panel but keeps selectionB and isValid from the last valid
				// hover.
				if (!voxelBuild.IsValid)
				{
					ManagementObject.ShowSelectionSize(show:false);
					return;
				}

				selectionB = voxelBuild;
				BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
				// The box is rebuilt green. Because SetSelectionCommon recolours selectionObject,
				// a failing check turns it red with a message, and success sets green together
				// with the sizes.
				if (selectionObject.box != box)
				{
					selectionObject = new Area(box, EAreaMeshType.AutoSelect, EServerAreaType.Default, true, true, Color.green);
					// Size is max minus min, so adding 1 gives inclusive block counts.
					int sizeX = box.Size.x + 1;
					int sizeY = box.Size.y + 1;
					int sizeZ = box.Size.z + 1;
					isValid = areaDescription.SizeChecker.CheckHoverValidity(box, sizeX, sizeY, sizeZ);
					if (isValid)
					{
						SetSelection2HalfD(Color.green, sizeX, sizeY, sizeZ, "");
					}
				}
			}
			else if (CurrentAreaDescription is IBlockTool blockDescription)
			{
				if (!didHit)
				{
					return;
				}
				// Resets the text before the check, so no stale message lingers; BlockTool.OnHover
				// may then add its own.
				SetSelection2D(Color.white, 0, 0, "");
				isValid = blockDescription.OnHover(voxelBuild);
			}
			else if (CurrentAreaDescription is IConstructionAreaTool constructionAreaDescription)
			{
				Vector3Int voxel = constructionAreaDescription.GetRelevantLocation(voxelBuild, voxelHit);
				if (!selectionA.IsValid)
				{
					SetSelection2D(Color.white, 0, 0, "");
					// Unlike the area branch, this branch clears isValid when no corner is set or
					// the voxel is invalid.
					isValid = false;
					return;
				}
				if (!voxel.IsValid)
				{
					ManagementObject.ShowSelectionSize(false);
					isValid = false;
					return;
				}
				selectionB = voxel;
				BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));

				if (selectionObject.box != box)
				{
					selectionObject = new Area(box, EAreaMeshType.ThreeD, EServerAreaType.Default, true, true, Color.green);
					isValid = constructionAreaDescription.OnHover(box);
				}
			}
			else if (CurrentAreaDescription is ServerMinMaxBlocksTool blockAreaDescription)
			{
				if (!selectionA.IsValid)
				{
					SetSelection2HalfD(Color.white, 0, 0, 0, "");
					return;
				}

				if (!voxelBuild.IsValid)
				{
					ManagementObject.ShowSelectionSize(show: false);
					return;
				}

				selectionB = voxelBuild;
				BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
				if (selectionObject.box != box)
				{
					int sizeX = box.Size.x + 1;
					int sizeY = box.Size.y + 1;
					int sizeZ = box.Size.z + 1;

					int total3DCount = sizeX * sizeY * sizeZ;
					int total2DCount = sizeX * sizeZ;
					// Limits come from the server. Minimums are tested first, so a box that is too
					// low but too wide reports "too small". Example: 3x2x5 gives a volume of 30, a
					// footprint of 15 and a height of 2, and each is compared with its bound.
					if (total3DCount < blockAreaDescription.Minimum3DBlockCount || total2DCount < blockAreaDescription.Minimum2DBlockCount
						|| sizeY < blockAreaDescription.MinimumHeight)
					{
						SetSelection3D(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toosmall"));
						isValid = false;
					}
					else if (total3DCount > blockAreaDescription.Maximum3DBlockCount || total2DCount > blockAreaDescription.Maximum2DBlockCount
						|| sizeY > blockAreaDescription.MaximumHeight)
					{
						SetSelection3D(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation("popup.tooljob.toolarge"));
						isValid = false;
					}
					else
					{
						SetSelection3D(Color.green, sizeX, sizeY, sizeZ, "");
						isValid = true;
					}

					// Built after the check and coloured by its result, because this branch sets
					// the colour itself rather than through a size checker.
					selectionObject = new Area(box, EAreaMeshType.AutoSelect, EServerAreaType.Default, true, true, isValid ? Color.green : Color.red);
				}
				return;
			}
			else
			{
				// NoTool or any other description never produces a valid selection.
				isValid = false;
			}
		}

		/// <summary>
		/// Calls OnHover first so selectionB and isValid describe this location. doubleClick is
		/// true when the previous call came on the directly preceding rendered frame, so a held
		/// button acts only on its first frame. Example: calls at frames 100 and 101 act once, and
		/// a call at frame 150 acts again.
		/// </summary>
		public static void OnRightClick(Vector3Int locationBuild, Vector3Int locationHit, PlayerClickedData data)
		{
			bool validHit = (data.HitType == PlayerClickedData.EHitType.Block);
			OnHover(locationBuild, locationHit, validHit); // update UI state
			bool doubleClick = LastHeldToolJobFrame + 1 == UnityEngine.Time.renderedFrameCount;
			LastHeldToolJobFrame = UnityEngine.Time.renderedFrameCount;

			if (CurrentAreaDescription is IAreaTool areaDescription)
			{
				if (validHit && !doubleClick)
				{
					if (!selectionA.IsValid)
					{
						// The first corner must be valid, non-zero and outside every existing
						// area.
						if (locationBuild.IsValid && locationBuild != Vector3Int.zero && !AreaTracker.IsArea(locationBuild))
						{
							selectionA = locationBuild;
						}
						return;
					}

					// An invalid second click keeps selectionA, so the user can move the cursor
					// and try again.
					if (isValid)
					{
						BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
						AreaTracker.MakeArea(areaDescription.AreaKey, box.min, box.max);
						ClearSelection();
					}
				}
			}
			else if (CurrentAreaDescription is IBlockTool blockDescription)
			{
				// No corners are needed: one valid click places the block. Rotatable blocks use
				// the orientation from Rotating.
				if (validHit && !doubleClick && isValid)
				{
					ItemTypes.ItemType type = ItemTypes.GetType(blockDescription.BlockName);
					ushort typeToBuild;
					if (type.IsRotatable)
					{
						typeToBuild = Rotating.GetRotatedType(type.ItemIndex);
					}
					else
					{
						typeToBuild = type.ItemIndex;
					}
					GameAction.RequestBlockChange(locationBuild, typeToBuild, data, false);
				}
			}
			else if (CurrentAreaDescription is IConstructionAreaTool constructionAreaDescription)
			{
				// Ignores validHit. The validity of the corner comes only from
				// GetRelevantLocation.
				if (!doubleClick)
				{
					Vector3Int voxel = constructionAreaDescription.GetRelevantLocation(locationBuild, locationHit);
					if (!selectionA.IsValid)
					{
						if (voxel.IsValid && voxel != Vector3Int.zero && !AreaTracker.IsArea(voxel))
						{
							selectionA = voxel;
						}
						return;
					}

					if (isValid)
					{
						BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
						// May throw when SelectedItems has the wrong count. This happens before
						// MakeArea, so no area is created and the selection is kept.
						JSONNode areaData = constructionAreaDescription.GetJobJSON();
						AreaTracker.MakeArea("welremex.constructionarea", areaData, box.min, box.max);
						// Unless PlaceMultipleAreas is held, the tool switches to the construction
						// job block, which CanPlaceConstructionJob accepts only next to a
						// construction area.
						if (!InputManager.GetKeyState(EInputKey.PlaceMultipleAreas))
						{
							SetAreaType(AreaDescriptions[EAreaType.ConstructionJob]);
						}
						ClearSelection();
					}
				}
			}
			else if (CurrentAreaDescription is ServerMinMaxBlocksTool blockAreaDescription)
			{
				// Ignores validHit, like the construction branch.
				if (!doubleClick)
				{
					if (!selectionA.IsValid)
					{
						if (locationBuild.IsValid && locationBuild != Vector3Int.zero && !AreaTracker.IsArea(locationBuild))
						{
							selectionA = locationBuild;
						}
						return;
					}

					if (isValid)
					{
						BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
						if (blockAreaDescription.JSONData != null)
						{
							AreaTracker.MakeArea(blockAreaDescription.AreaKey, blockAreaDescription.JSONData, box.min, box.max);
						} else
						{
							AreaTracker.MakeArea(blockAreaDescription.AreaKey, box.min, box.max);
						}
						ClearSelection();

						// A one-area tool returns to NoTool after its single placement.
						if (blockAreaDescription.OneAreaOnly)
						{
							SetAreaType(AreaDescriptions[EAreaType.None]);
						}
					}
				}
				return;
			}
			else
			{
				// Without an active tool, a fresh right-click opens the ToolJob popup.
				ManagementObject.ShowSelectionSize(show: false);
				if (!doubleClick)
				{
					ManagementObject.ActivatePopup("ToolJob");
				}
			}
		}

		/// <summary>
		/// Ends the current selection but keeps the tool, so another area can be started. Also
		/// records the clear time that OnLeftClick uses for debouncing.
		/// </summary>
		public static void ClearSelection()
		{
			lastClear = Time.SecondsSinceStartDoubleThisFrame;
			isValid = false;
			selectionA = Vector3Int.invalidPos;
			ManagementObject.ShowSelectionSize(show: false);
			selectionObject.isActive = false;
		}

		/// <summary>
		/// Shared by the three text helpers: translates the tool name, recolours the selection box
		/// and shows the size panel.
		/// </summary>
		private static void SetSelectionCommon(Color color, out string typeText)
		{
			typeText = Locale.GetTranslation(CurrentAreaDescription.TranslationKey);
			selectionObject.color = color;
			ManagementObject.ShowSelectionSize(show: true);
		}

		/// <summary>
		/// A zero size shows the name plus any message. Otherwise, for example, x=3 and z=4 give
		/// "name\n3 x 4 (12)\ntext".
		/// </summary>
		private static void SetSelection2D(Color color, int x, int z, string text)
		{
			SetSelectionCommon(color, out string typeText);
			if (x * z == 0)
			{
				if (string.IsNullOrEmpty(text))
				{
					ManagementObject.SetSelectionText(typeText);
				}
				else
				{
					ManagementObject.SetSelectionText(typeText + "\n" + text);
				}
				return;
			}
			ManagementObject.SetSelectionText($"{typeText}\n{x} x {z} ({x * z})\n{text}");
		}

		/// <summary>
		/// Shows three dimensions but the footprint count. Example: 5x2x5 shows "(25)".
		/// </summary>
		private static void SetSelection2HalfD(Color color, int x, int y, int z, string text)
		{
			SetSelectionCommon(color, out string typeText);
			if (x * y * z == 0)
			{
				if (string.IsNullOrEmpty(text))
				{
					ManagementObject.SetSelectionText(typeText);
				}
				else
				{
					ManagementObject.SetSelectionText(typeText + "\n" + text);
				}
				return;
			}
			ManagementObject.SetSelectionText($"{typeText}\n{x} x {y} x {z} ({x * z})\n{text}");
		}

		/// <summary>
		/// Unlike the other helpers, a zero size drops the message and shows only the name.
		/// Otherwise, for example, 5x2x3 shows "(30)".
		/// </summary>
		private static void SetSelection3D(Color color, int x, int y, int z, string text)
		{
			SetSelectionCommon(color, out string typeText);
			if (x * y * z == 0)
			{
				ManagementObject.SetSelectionText(typeText);
				return;
			}
			ManagementObject.SetSelectionText($"{typeText}\n{x} x {y} x {z} ({x * y * z})\n{text}");
		}

		/// <summary>
		/// After the standing test, scans the 27 cells of the 3x3x3 cube, including the location
		/// itself. An unloaded cell gives CantStandAt, and the first water cell gives Success.
		/// Which of the two comes first depends on scan order.
		/// </summary>
		private static ECanPlaceWaterGathererJobResult IsWaterNear(Vector3Int location)
		{
			if (!NPCStandBlockFitsAt(location))
			{
				return ECanPlaceWaterGathererJobResult.CantStandAt;
			}

			for (int dx = -1; dx <= 1; dx++)
			{
				for (int dy = -1; dy <= 1; dy++)
				{
					for (int dz = -1; dz <= 1; dz++)
					{
						if (!GameManager.WorldContext.World.TryGetTypeAt(location.Add(dx, dy, dz), out ushort typeThere))
						{
							return ECanPlaceWaterGathererJobResult.CantStandAt;
						}

						if (typeThere == BlockTypes.BuiltinBlocks.Indices.water)
						{
							return ECanPlaceWaterGathererJobResult.Success;
						}
					}
				}
			}

			return ECanPlaceWaterGathererJobResult.NoWaterNearby;
		}

		/// <summary>
		/// Requires a valid standing spot whose block below has minerIsMineable set in its custom
		/// data. Missing data or a missing key gives false.
		/// </summary>
		private static bool IsMineable(Vector3Int location)
		{
			if (!NPCStandBlockFitsAt(location))
			{
				return false;
			}

			if (!GameManager.WorldContext.World.TryGetTypeAt(location.Add(0, -1, 0), out ushort underTypeId))
			{
				return false;
			}

			JSONNode node = ItemTypes.GetType(underTypeId).CustomDataNode;
			if (node != null)
			{
				node.TryGetAsOrDefault("minerIsMineable", out bool mineable, false);
				return mineable;
			}

			return false;
		}

		/// <summary>
		/// An NPC can stand where the cell is air, the cell above does not block pathing and the
		/// cell below does. If any of the three cells is unloaded, the result is false.
		/// </summary>
		private static bool NPCStandBlockFitsAt(Vector3Int location)
		{
			if (!GameManager.WorldContext.World.TryGetTypeAt(location.Add(0, 1, 0), out ushort overTypeId)
				|| !GameManager.WorldContext.World.TryGetTypeAt(location, out ushort atTypeId)
				|| !GameManager.WorldContext.World.TryGetTypeAt(location.Add(0, -1, 0), out ushort underTypeId))
			{
				return false;
			}
			return !ItemTypes.GetType(overTypeId).BlocksPathing && ItemTypes.GetType(underTypeId).BlocksPathing &&
			       atTypeId == BlockTypes.BuiltinBlocks.Indices.air;
		}

		/// <summary>
		/// Looks for areas within one block of the position. Standing inside any area gives
		/// InsideArea, an adjacent construction area gives Success, and otherwise the result is
		/// NoJobNearby.
		/// </summary>
		private static ECanPlaceConstructionJobResult CanPlaceConstructionJob(Vector3Int position)
		{
			if (!NPCStandBlockFitsAt(position))
			{
				return ECanPlaceConstructionJobResult.CantStandAt;
			}

			// test for an overlapping construct job
			if (AreaTracker.Intersects(new BoundsInt(position.Add(-1, -1, -1), position.Add(1, 1, 1)), out List<Area> intersecting))
			{
				// The finally block returns the pooled list on every exit, including the early
				// returns.
				try
				{
					for (int i = 0; i < intersecting.Count; i++)
					{
						Area intersectingArea = intersecting[i];
						if (intersectingArea.Contains(position))
						{
							return ECanPlaceConstructionJobResult.InsideArea;
						}
					}
					// then check the rest that's relevant
					for (int i = 0; i < intersecting.Count; i++)
					{
						// Only construction areas count here. Other nearby area types fall through
						// to NoJobNearby.
						if (intersecting[i].areaType == EServerAreaType.ConstructionArea)
						{
							return ECanPlaceConstructionJobResult.Success;
						}
					}
				}
				finally
				{
					AreaTracker.AreaListPool.Return(intersecting);
				}
			}

			return ECanPlaceConstructionJobResult.NoJobNearby;
		}
	}
}
