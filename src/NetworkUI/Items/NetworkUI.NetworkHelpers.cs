/*
 * Builds a menu of UI widgets from a description that travels over the network. Each item class
 * writes its own type byte and fields in Serialize. It reads the same fields back in Deserialize,
 * after the caller has already read the type byte. In Spawn it creates Unity objects under a
 * parent RectTransform through the static helpers in CommonMethods. The helpers place each widget
 * by insets from the parent's top and left or right edge, bind it to a key in the menu's
 * LocalStorage, and then grow ancestor heights so the content fits, stopping at the menu's
 * UIParent.
 */
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.JSON;
using Welremex.UI.Localization;
using Shared.Networking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NetworkUI.Items {
	public static class CommonMethods {
		/// <summary>
		/// Each prefab is loaded from Resources the first time its Create method runs, then cached
		/// here for later calls.
		/// </summary>
		static GameObject PrefabDropDown;
		static GameObject PrefabToggle;
		static GameObject PrefabButton;
		static GameObject PrefabInputfield;

		/// <summary>
		/// Creates an empty RectTransform pinned to the parent's top edge. A negative width means
		/// the full parent width, so an item that passes -1 stretches across its whole slot.
		/// </summary>
		public static RectTransform CreateContainer(string name, RectTransform parent, float height, float marginLeft = 0, float width = -1) {
			if(width < 0) {
				width = parent.rect.width;
			}
			RectTransform container = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
			container.SetParent(parent);
			container.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, height);
			container.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, width);
			return container;
		} 


		/// <summary>
		/// Places a toggle prefab centred vertically in the parent: with a parent 30 tall and
		/// height 20, topMargin is 5. Its width is the parent's usable width minus both margins,
		/// and its first child, the label, is sized to the same box.
		/// </summary>
		public static void CreateToggle(NetworkMenu rootMenu, string StorageIndexer, float marginLeft, float marginRight, float height, RectTransform parent) {
			if(PrefabToggle == null) {
				PrefabToggle = Resources.Load<GameObject>("NetworkToggle");
			}
			var instance = GameObject.Instantiate(PrefabToggle, parent);
			var rectTF = instance.GetComponent<RectTransform>();

			var width = GetWidthInternal(parent) - marginLeft - marginRight;
			var topMargin = (parent.rect.height - height) / 2;
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, width);
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, topMargin, height);

			RectTransform labelTF = rectTF.GetChild(0).GetComponent<RectTransform>();
			labelTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, width);
			labelTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, height);

			var toggle = instance.GetComponent<UnityEngine.UI.Toggle>();
			// The initial state is applied before the listener is attached, so loading it does not
			// mark storage dirty.
			toggle.isOn = rootMenu.LocalStorage.GetAs<bool>(StorageIndexer);
			if(rootMenu.IsInteractive) {
				// Only a changed value is written, so OnLocalStorageChanged fires once per real
				// change.
				toggle.onValueChanged.AddListener(delegate(bool state) {
					if(rootMenu.LocalStorage.GetAs<bool>(StorageIndexer) != state) {
						rootMenu.LocalStorage.SetAs<bool>(StorageIndexer, state);
						rootMenu.SetLocalStorageDirty();
					}
				});
			}
			// Grows the parent chain so the toggle's height fits, up to the menu's UIParent.
			EnlargeParentsHeight(parent, height, rootMenu.UIParent);
		}

		/// <summary>
		/// Unlike the toggle and dropdown, the field never writes storage itself. The stored string
		/// only seeds the text, and onClick receives the text when editing ends.
		/// </summary>
		public static void CreateInputfield(NetworkMenu rootMenu, string UniqueIdentifier, float marginLeft, float marginRight, float marginVertical, float width, float height, RectTransform parent, UnityAction<string> onClick) {

			if(PrefabInputfield == null) {
				PrefabInputfield = Resources.Load<GameObject>("NetworkInputfield");
			}
			var instance = GameObject.Instantiate(PrefabInputfield, parent);
			var rectTF = instance.GetComponent<RectTransform>();

			// Example: width 200 with margins 2 and 2 gives a field 196 wide, starting 2 from the
			// left.
			var parentWidth = width - marginLeft - marginRight;
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, parentWidth);
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginVertical, height);

			var input = instance.GetComponent<UnityEngine.UI.InputField>();
			if(rootMenu.LocalStorage.TryGetAs(UniqueIdentifier, out string startVal)) {
				input.text = startVal;
			}
			if(rootMenu.IsInteractive) {
				input.onEndEdit.AddListener(onClick);
			}
			EnlargeParentsHeight(parent, height, rootMenu.UIParent);
		}

		/// <summary>
		/// The label is added as a child of the button, inset 2 vertically and 4 horizontally, so
		/// it fills the button's box minus those margins.
		/// </summary>
		public static void CreateButton(NetworkMenu rootMenu, string UniqueIdentifier, LabelData label, float marginLeft, float marginRight, float marginVertical, float width, float height, RectTransform parent, UnityAction onClick) {

			if(PrefabButton == null) {
				PrefabButton = Resources.Load<GameObject>("NetworkButton");
			}
			var instance = GameObject.Instantiate(PrefabButton, parent);
			var rectTF = instance.GetComponent<RectTransform>();

			var parentWidth = width - marginLeft - marginRight;
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, parentWidth);
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginVertical, height);
			var button = instance.GetComponent<UnityEngine.UI.Button>();
			if(rootMenu.IsInteractive) {
				button.onClick.AddListener(onClick);
			}
			CreateLabel(rootMenu, label, rectTF, 2f, 4f, height, parentWidth);
			EnlargeParentsHeight(parent, height, rootMenu.UIParent);
		}

		/// <summary>
		/// The dropdown hugs the parent's right edge with a 2-unit inset on each side, so width 150
		/// and height 30 give a 146 by 26 box. Option strings are used as translation keys.
		/// </summary>
		public static void CreateDropdown(NetworkMenu rootMenu, string StorageIndexer, float width, float height, RectTransform parent, List<string> options) {
			if(PrefabDropDown == null) {
				PrefabDropDown = Resources.Load<GameObject>("NetworkDropdown");
			}
			var instance = GameObject.Instantiate(PrefabDropDown, parent);

			var rectTF = instance.GetComponent<RectTransform>();
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 2f, width - 4f);
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 2f, height - 4f);

			var dropdown = instance.GetComponent<Dropdown>();
			dropdown.options = options.ConvertAll( (str) => new Dropdown.OptionData(Locale.GetTranslation(str)) );

			// The stored int is the selected index. It is applied after the options are set, so it
			// refers to the translated list.
			dropdown.value = rootMenu.LocalStorage.GetAs<int>(StorageIndexer);

			if(rootMenu.IsInteractive) {
				dropdown.onValueChanged.AddListener(
					delegate(int index) {
						if(rootMenu.LocalStorage.GetAs<int>(StorageIndexer) != index) {
							rootMenu.LocalStorage.SetAs<int>(StorageIndexer, index);
							rootMenu.SetLocalStorageDirty();
						}
					}
				);
			}
			EnlargeParentsHeight(parent, height, rootMenu.UIParent);
		}

		/// <summary>
		/// A label color with negative alpha is a marker meaning the menu's TextColor is used
		/// instead. The text shrinks to fit, down to size 8 and up to the label's maxFontSize.
		/// </summary>
		public static void CreateLabel(NetworkMenu menu, LabelData labelData, RectTransform parent, float marginVertical, float marginHorizontal, float height, float width) {
			var go = new GameObject("label", typeof(RectTransform), typeof(Text));
			var rectTF = go.GetComponent<RectTransform>();

			rectTF.SetParent(parent);
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginHorizontal, width - 2f * marginHorizontal);
			var text = go.GetComponent<Text>();
			text.color = labelData.color.a < 0 ? menu.TextColor : labelData.color;
			text.alignment = labelData.alignment;
			
			text.resizeTextMinSize = 8;
			text.resizeTextMaxSize = labelData.maxFontSize;
			text.resizeTextForBestFit = true;
			text.text = labelData.GetLocalizedText();
			text.font = GameManager.Instance.AverageSansFont;
			// A height of zero or less sizes the label to its text. With preferredHeight 20 and
			// marginVertical 2 the height is 24, which is pushed up to the ancestors, and the text
			// rect is 20 tall at inset 2.
			if(height <= 0) {
				height = text.preferredHeight + 2f * marginVertical;
				EnlargeParentsHeight(parent, height, menu.UIParent);
			}
			rectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginVertical, height - 2f * marginVertical);
		}

		//either grab the vertical layout group padding, or return the full width
		public static float GetWidthInternal(RectTransform rectTF) {
			var width = rectTF.rect.width;
			VerticalLayoutGroup layoutGroup = rectTF.GetComponent<VerticalLayoutGroup>();
			if( layoutGroup != null ) {
				// Example: a layout group 300 wide with 10 padding on the left and 10 on the right
				// yields 280.
				return width - layoutGroup.padding.horizontal;
			}else{
				return width;
			}
		}

		/// <summary>
		/// Walks up from parent, making each ancestor at least minHeight tall, and stops without
		/// touching a null parent or stopBeforeParent. When an ancestor is already taller, its
		/// height replaces minHeight for the levels above. So a child 30 tall inside a box 50 tall
		/// makes the next level at least 50.
		/// </summary>
		public static void EnlargeParentsHeight(RectTransform parent, float minHeight, RectTransform stopBeforeParent) {
			if(parent == null || parent == stopBeforeParent) {
				return;
			}
			var currHeight = parent.rect.height;

			if( currHeight < minHeight) {
				// Resets the top inset to 0 and grows the box downward to the new height.
				parent.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, minHeight);
			}else{
				minHeight = currHeight; //we max this out
			}
			var parent_parent = parent.parent.GetComponent<RectTransform>();
			EnlargeParentsHeight(parent_parent, minHeight, stopBeforeParent);
		}
	}

	/// <summary>
	/// A button that reports clicks back to the server and then optionally runs a local action. A
	/// Width of -1 means the full width of the slot it is spawned into.
	/// </summary>
	public class ButtonCallback : IItem {
		public enum EOnClickActions : byte {
			None,

			ClosePopup,

			DisableAllInteractive,
		}

		public int Height;
		public int Width;
		public string UniqueIdentifier;
		public LabelData Text;
		public EOnClickActions OnClickActions;
		public JToken ButtonPayload;

		public ButtonCallback() {
		}
		public ButtonCallback(string uniqueIdentifier, LabelData text, int width = -1, int height = 25, EOnClickActions onClickActions = EOnClickActions.None, JToken ButtonPayload = null) {
			UniqueIdentifier = uniqueIdentifier;
			Text = text;
			Width = width;
			Height = height;
			OnClickActions = onClickActions;
			this.ButtonPayload = ButtonPayload;
		}

		/// <summary>
		/// Field order here must match Deserialize. The payload is preceded by a bool presence
		/// flag, and the label comes last.
		/// </summary>
		public void Serialize(ByteBuilder b) {
			b.Write((byte)(ENetworkBlockType.ButtonCallback));
			b.WriteVariable(Height);
			b.WriteVariable(Width);
			b.Write(UniqueIdentifier);
			b.Write((byte)OnClickActions);
			if (ButtonPayload != null) {
				b.Write(true);
				JSONHelper.SerializeTokenToMemory(b, ButtonPayload);
			} else {
				b.Write(false);
			}
			Text.WriteTo(b);
		}
		/// <summary>
		/// The ENetworkBlockType byte has already been read by NetworkMenu.DeserializeItem, so
		/// reading starts at Height.
		/// </summary>
		public ButtonCallback Deserialize(ByteReader reader) {
			Height = reader.ReadVariableInt();
			Width = reader.ReadVariableInt();
			UniqueIdentifier = reader.ReadString();
			OnClickActions = (EOnClickActions)reader.ReadByte();
			if (reader.ReadBool()) {
				ButtonPayload = JSONHelper.DeserializeToToken(reader);
			}
			Text = new LabelData(reader);
			return this;
		}

		public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
			float width = Width;
			if(width < 0) {
				width = rectParent.rect.width;
			}
			// The container is 4 taller than the button, so the button gets a 2-unit margin above
			// and below; with Height 25 the container is 29.
			var container = CommonMethods.CreateContainer("buttoncallback-container", rectParent, Height + 4, 0, width);
			CommonMethods.CreateButton(rootMenu, UniqueIdentifier, Text, 2f, 2f, 2f, width, Height, container, new UnityAction(() => {
				// The click message carries the button's identifier, the menu's whole LocalStorage
				// and the optional payload, so the server receives every current widget value
				// together with the click.
				using (ByteBuilder b = ByteBuilder.Get()) {
					b.Write(ServerMessageType.NetworkUI_Callback);
					b.Write((byte)ENetworkUIActionType.ButtonCallback);
					b.Write(UniqueIdentifier);

					b.Write(rootMenu.LocalStorage);
					if (ButtonPayload != null) {
						b.Write(true);
						JSONHelper.SerializeTokenToMemory(b, ButtonPayload);
					} else {
						b.Write(false);
					}

					ClientWrapper.Send(b, NetworkMessageReliability.ReliableWithBuffering);
				}
				// The local action runs after the message has been handed to ClientWrapper.Send.
				switch (OnClickActions) {
					case EOnClickActions.None: {
						break;
					}
					case EOnClickActions.ClosePopup: {
						// Using the exact string here is a hack until we figure out a way to do keeping popups independent of user input.
						var gameMenu = ColonySurvival.Client.UI.Ingame.InGameMenu.Instance;

						if (gameMenu != null && gameMenu.IsActivePopup("Server")) {
							gameMenu.TryClosePopups(true);
						}

						break;
					}
					case EOnClickActions.DisableAllInteractive: {
						// Passing true also reaches inactive children, so every Selectable under
						// the menu's UIParent is disabled.
						var selectables = rootMenu.UIParent.GetComponentsInChildren<Selectable>(true);

						foreach (var selectable in selectables) {
							selectable.interactable = false;
						}

						break;
					}
				}
			}));
		}
	}

	/// <summary>
	/// A labelled dropdown: the label takes the left half of the row and the dropdown takes the
	/// right half.
	/// </summary>
	public class DropDown : IItem {

		public List<string> Options;

		public LabelData Label;

		public string StorageIndexer;

		public int Height;

		public int MarginHorizontal;

		public int MarginVertical;

		/// <summary>
		/// The parameterless constructor, used before Deserialize, creates the list that
		/// Deserialize clears and fills.
		/// </summary>
		public DropDown() {
			Options = new List<string>();
		}

		/// <summary>
		/// A plain string label is left aligned with a maximum font size of 18, the same as
		/// SetLabel(string).
		/// </summary>
		public DropDown(string label, string storageIndexer, List<string> options)
			: this(new LabelData(label, TextAnchor.MiddleLeft, 18), storageIndexer, options) { }

		public DropDown(
			LabelData label, string storageIndexer, List<string> options,
			int height = 30, int marginHorizontal = 4, int marginVertical = 2
		) {
			Label = label;
			StorageIndexer = storageIndexer;
			Options = options;
			Height = height;
			MarginHorizontal = marginHorizontal;
			MarginVertical = marginVertical;
		}

		/// <summary>
		/// The setters return this so that calls can be chained.
		/// </summary>
		public DropDown SetHeight(int height) {
			Height = height;
			return this;
		}

		public DropDown SetLabel(string label) {
			Label = new LabelData(label, TextAnchor.MiddleLeft, 18);
			return this;
		}

		public DropDown SetLabel(LabelData label) {
			Label = label;
			return this;
		}

		public DropDown AddOption(string option) {
			Options.Add(option);
			return this;
		}

		public DropDown AddOptions(IList<string> options) {
			Options.AddRange(options);
			return this;
		}

		public DropDown AddOptions(params string[] options) {
			Options.AddRange(options);
			return this;
		}

		public DropDown SetStorageIndexer(string storageIndexer) {
			StorageIndexer = storageIndexer;
			return this;
		}

		/// <summary>
		/// Options are written as a count followed by each string, which Deserialize reads back in
		/// the same order.
		/// </summary>
		public void Serialize(ByteBuilder b) {
			b.Write((byte)ENetworkBlockType.Dropdown);
			b.WriteVariable(Height);
			Label.WriteTo(b);
			b.Write(StorageIndexer);
			b.WriteVariable((uint)Options.Count);
			for(int i = 0; i < Options.Count; i++) {
				b.Write(Options[i]);
			}
		}

		public DropDown Deserialize(ByteReader reader) {
			Height = reader.ReadVariableInt();
			Label = new LabelData(reader);
			StorageIndexer = reader.ReadString();
			int count = (int)reader.ReadVariableUInt();
			Options.Clear();
			for(int i = 0; i < count; i++) {
				Options.Add(reader.ReadString());
			}
			return this;
		}

		public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
			var container = CommonMethods.CreateContainer("dropdown-container", rectParent, Height);

			var width = CommonMethods.GetWidthInternal(rectParent);

			// Example: a usable width of 300 gives a label slot 150 wide, whose text is 134 wide
			// after the 8-unit side insets, and a dropdown slot 150 wide on the right.
			CommonMethods.CreateLabel(rootMenu, Label, container, 2f, 8f, Height, width / 2f);
			CommonMethods.CreateDropdown(rootMenu, StorageIndexer, width / 2f, Height, container, Options);
		}
	}

	/// <summary>
	/// Same as DropDown but without a label; the dropdown spans the parent's full usable width.
	/// </summary>
	public class DropDownNoLabel : IItem {
		public List<string> Options;

		public string StorageIndexer;

		public int Height;

		public DropDownNoLabel() {
			  Options = new List<string>();
		}

		public DropDownNoLabel(string storageIndexer, List<string> options, int height = 30) {
			  Height = height;
			  StorageIndexer = storageIndexer;
			  Options = options;
		}

		public void Serialize(ByteBuilder b) {
			b.Write((byte)ENetworkBlockType.DropdownNoLabel);
			b.WriteVariable(Height);
			b.Write(StorageIndexer);
			b.WriteVariable((uint)Options.Count);
			for(int i = 0; i < Options.Count; i++) {
				b.Write(Options[i]);
			}
		}

		/// <summary>
		/// Reads the same fields as DropDown.Deserialize, minus the label, in Serialize's order.
		/// </summary>
		public DropDownNoLabel Deserialize(ByteReader reader) {
			Height = reader.ReadVariableInt();
			StorageIndexer = reader.ReadString();
			int count = (int)reader.ReadVariableUInt();
			Options.Clear();
			for(int i = 0; i < count; i++) {
				Options.Add(reader.ReadString());
			}
			return this;
		}

		public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
			var container = CommonMethods.CreateContainer("dropdownnolabel-container", rectParent, Height);

			var width = CommonMethods.GetWidthInternal(rectParent);
			CommonMethods.CreateDropdown(rootMenu, StorageIndexer, width, Height, container, Options);
		}
	}

	/// <summary>
	/// Reserves vertical space by creating an empty container of the given Height; only the height
	/// goes over the wire.
	/// </summary>
	public class EmptySpace : IItem {
		public int Height;

		public EmptySpace() {
		}

		public EmptySpace(int height) {
			Height = height;
		}

		public void Serialize(ByteBuilder b) {
			b.Write((byte)ENetworkBlockType.EmptySpace);
			b.WriteVariable(Height);
		}

		public EmptySpace Deserialize(ByteReader reader) {
			Height = reader.ReadVariableInt();
			return this;
		}

		public void Spawn(NetworkMenu rootMenu, RectTransform parent) {
			CommonMethods.CreateContainer("empty-container", parent, Height);
		}
	}

	/// <summary>
	/// Lays out child items from left to right, each in its own container with a fixed width and
	/// the row's height.
	/// </summary>
	public class HorizontalRow : IItem {

		public List<(IItem item, int width)> Items;

		public int Height;

		public HorizontalRow() {
		}

		public HorizontalRow(List<(IItem item, int width)> Items, int Height = 30) {
			this.Items = Items;
			this.Height = Height;
		}

		/// <summary>
		/// Each child's width is written before the child's own block, which includes its type
		/// byte, so Deserialize reads the width, then the type, then the item.
		/// </summary>
		public void Serialize(ByteBuilder b) {
			b.Write((byte)ENetworkBlockType.HorizontalRow);
			b.WriteVariable(Height);
			b.WriteVariable(Items.Count);
			for (int i = 0; i < Items.Count; i++) {
				var (item, itemWidth) = Items[i];
				b.WriteVariable(itemWidth);
				item.Serialize(b);
			}
		}
		public HorizontalRow Deserialize(ByteReader reader) {
			Height = reader.ReadVariableInt();
			int itemCount = reader.ReadVariableInt();
			// Items is null after the parameterless constructor, so the list is created here on
			// first use.
			if(Items == null) {
				Items = new List<(IItem item, int width)>();
			} else {
				Items.Clear();
			}
			for (int i = 0; i < itemCount; i++) {
				int itemWidth = reader.ReadVariableInt();
				// Nested items are read through the same dispatcher that handles top-level blocks.
				IItem item = NetworkMenu.DeserializeItem((ENetworkBlockType)reader.ReadU8(), reader);
				Items.Add((item, itemWidth));
			}
			return this;
		}

		public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
			var container = CommonMethods.CreateContainer("horizontal-grid-container", rectParent, Height);

			// x accumulates the widths, so widths 100 and 50 place the items at 0 and 100.
			var x = 0;

			for (var i = 0; i < Items.Count; i++) {
				var (item, width) = Items[i];
				var itemcontainer = CommonMethods.CreateContainer("horizontal-grid-item", container, Height, x, width);
				item.Spawn(rootMenu, itemcontainer);
				x += width;
			}
		}
	}

	/// <summary>
	/// Splits a row into a left item and a right item, either at a fraction of the usable width or
	/// at an absolute distance from the left.
	/// </summary>
	public class HorizontalSplit : IItem {
		public enum ESplitType : byte {
			Relative,

			Absolute,
		}

		public IItem LeftItem;

		public IItem RightItem;

		public int Height;

		public float SplitLocation;

		public ESplitType SplitType;

		public int MarginExternal;

		public int MarginInternal;

		public HorizontalSplit() {
		}

		public HorizontalSplit(
			IItem LeftItem, IItem RightItem,
			int Height = 30,
			float SplitLocation = 0.5f, ESplitType SplitType = ESplitType.Relative,
			int MarginExternal = 0, int MarginInternal = 0
		) {
			this.SplitType = SplitType;
			this.LeftItem = LeftItem;
			this.RightItem = RightItem;
			this.Height = Height;
			this.SplitLocation = SplitLocation;
			this.MarginExternal = MarginExternal;
			this.MarginInternal = MarginInternal;
		}

		/// <summary>
		/// SplitType is written before Height, matching the read order in Deserialize. The two
		/// child items follow as full blocks, each with its own type byte.
		/// </summary>
		public void Serialize(ByteBuilder b) {
			b.Write((byte)ENetworkBlockType.HorizontalSplit);

			b.Write((byte)SplitType);
			b.WriteVariable(Height);
			b.Write(SplitLocation);
			b.WriteVariable(MarginExternal);
			b.WriteVariable(MarginInternal);

			LeftItem.Serialize(b);
			RightItem.Serialize(b);
		}
		public HorizontalSplit Deserialize(ByteReader reader) {
			SplitType = (ESplitType)reader.ReadU8();
			Height = reader.ReadVariableInt();
			SplitLocation = reader.ReadF32();
			MarginExternal = reader.ReadVariableInt();
			MarginInternal = reader.ReadVariableInt();

			LeftItem = NetworkMenu.DeserializeItem((ENetworkBlockType)reader.ReadU8(), reader);
			RightItem = NetworkMenu.DeserializeItem((ENetworkBlockType)reader.ReadU8(), reader);
			return this;
		}

		public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
			RectTransform container = CommonMethods.CreateContainer("horizontal-split-container", rectParent, Height);

			var totalWidth = CommonMethods.GetWidthInternal(rectParent);

			float leftLocation;
			float rightLocation;
			// Relative with 0.5 over a width of 200 gives 100 and 100; Absolute with 80 gives 80
			// and 120. Any other value falls back to Relative.
			switch(SplitType) {
				case ESplitType.Absolute: {
					leftLocation = SplitLocation;
					rightLocation = totalWidth - SplitLocation;
					break;
				}
				case ESplitType.Relative:
				default: {
					leftLocation = totalWidth * SplitLocation;
					rightLocation = totalWidth * (1f - SplitLocation);
					break;
				}
			}

			// Each side loses the external plus internal margin from its width. With 100 on each
			// side, MarginExternal 4 and MarginInternal 2, the left box starts at 4 and is 94
			// wide, and the right box starts at 102 and is 94 wide.
			float totalInsetSub = MarginExternal + MarginInternal;
			//for now, we're going to use absolute fundamentally here.
			var leftItemContainer = CommonMethods.CreateContainer("horizontal-split-left", container, Height, MarginExternal, leftLocation - totalInsetSub);
			LeftItem.Spawn(rootMenu, leftItemContainer);
			var rightItemContainer = CommonMethods.CreateContainer("horizontal-split-right", container, Height, leftLocation + MarginInternal, rightLocation - totalInsetSub);
			RightItem.Spawn(rootMenu, rightItemContainer);
		}
	}


}
