/*
 * Holds the active translation tree as one static JSON object with the sections hints, sentences,
 * types and typeuses. LoadAdditionalLocale merges sources in priority order. Merging never
 * overwrites an existing string, so the first source loaded wins and later ones only fill gaps;
 * en-US is loaded last as the fallback. The tree is built either from local files or from a server
 * reply that RefreshLocaleFromServer requests, and the server path bumps LocaleVersion so that
 * on-screen text refreshes. Lookups resolve dot-separated keys through nested objects and return
 * the key itself when nothing matches.
 */
using Welremex.JSON;
using Shared.Networking;
using System;
using System.Threading.Tasks;
using UnityEngine;


namespace Welremex.UI.Localization
{
	[ModLoader.ModManager]
	public class Locale : MonoBehaviour
	{
		public static JSONNode Hints {
			get { return LocaleNode.GetAsOrDefault("hints", (JSONNode)null); }
		}
		private string locale;

		/// <summary>
		/// Depends on Instance, which only the Refresh methods assign.
		/// </summary>
		public static string UsedLocale { 
			get {
				return Instance.locale;
			}
		}
		/// <summary>
		/// Taken from the first merged source that has a non-zero "coverage" value; ClearLocale
		/// resets it to 0.
		/// </summary>
		public static double Coverage;

		private static JSONNode LocaleNode = new JSONNode(NodeType.Object);
		private static Locale Instance;

		public static void RefreshLocaleFromDisk()
		{
			if (Instance == null) {
				Instance = FindObjectOfType<Locale> ();
			}
			Instance.locale = SavedVariables.Get.Localization;
			// en-US needs no fallback layer, so it is loaded alone and synchronously.
			if (Instance.locale == "en-US")
			{
				ClearLocale();
				LoadAdditionalLocale(JSON.JSON.Deserialize(GetLocaleFile("en-US")));
				return;
			}
			try
			{
				// Both files are parsed in parallel on the thread pool, and Result blocks until
				// each is done. The selected locale is merged before en-US so that its strings
				// take priority.
				Task<JSONNode> localeTask = Task.Run(()=>JSON.JSON.Deserialize(GetLocaleFile(Instance.locale)));
				Task<JSONNode> defaultTask = Task.Run(()=>JSON.JSON.Deserialize(GetLocaleFile("en-US")));
				ClearLocale();
				LoadAdditionalLocale(localeTask.Result);
				LoadAdditionalLocale(defaultTask.Result);
				localeTask.Dispose();
				defaultTask.Dispose();
			}
			catch (Exception e)
			{
				Log.WriteException("Exception trying to load locale " + Instance.locale, e);
			}

			// An empty tree at this point means the selected locale failed, so the tree is rebuilt
			// from en-US alone.
			if (LocaleNode == null || LocaleNode.ChildCount == 0)
			{
				Log.WriteError("Failed to set locale to {0}, trying en-US only", Instance.locale);
				ClearLocale();
				LoadAdditionalLocale(JSON.JSON.Deserialize(GetLocaleFile("en-US")));
				if (LocaleNode == null)
				{
					Log.WriteError("Failed locale en-US as well :(");
				}
			}
		}

		public static void RefreshLocaleFromServer()
		{
			// Sets Instance and the requested locale, which ReceiveLocaleFromServer later relies
			// on to pick its local files.
			Instance = FindObjectOfType<Locale>();
			Instance.locale = SavedVariables.Get.Localization;
			using(ByteBuilder b = ByteBuilder.Get())
			{
				b.Write(ServerMessageType.RequestSelectedLocale);
				b.Write(UsedLocale);
				ClientWrapper.Send(b, NetworkMessageReliability.Reliable);
			}
		}

		public static void ReceiveLocaleFromServer(ByteReader comp)
		{
			// Local files start loading before the packet is parsed, so disk reads overlap with
			// decoding. The selected locale's own file is skipped when it is en-US.
			Task<JSONNode> defaultTask = Task.Run(()=>JSON.JSON.Deserialize(GetLocaleFile("en-US"), false));
			Task<JSONNode> localeTask = null;
			if (Instance.locale != "en-US")
				localeTask = Task.Run(()=>JSON.JSON.Deserialize(GetLocaleFile(Instance.locale), false));
			using (ByteReader br = comp.ReadCompressed())
			{
				// Payload layout: locale name, locale JSON, a flag byte, and, when the flag is 1,
				// a name that is read and discarded followed by a built-in locale JSON.
				string locale = br.ReadString();
				// A mismatch is only logged; the data is still applied under the locally selected
				// locale.
				if (locale != Instance.locale)
				{
					Log.WriteWarning("Received unexpected locale of type {0} (expected {1})", locale, Instance.locale);
				}
				JSONNode localeNode = br.ReadJSON();
				JSONNode localeNodeBuiltin = null;
				if (br.ReadU8() == 1)
				{
					br.ReadString();
					localeNodeBuiltin = br.ReadJSON();
				}
				ClearLocale();
				if (Instance.locale == "en-US")
				{
					LoadAdditionalLocale(localeNode);
					LoadAdditionalLocale(defaultTask.Result);
				}
				else
				{
					// Priority, highest first: server data, the local file for the locale, the
					// server's built-in data, then local en-US.
					LoadAdditionalLocale(localeNode);
					LoadAdditionalLocale(localeTask.Result);
					LoadAdditionalLocale(localeNodeBuiltin);
					LoadAdditionalLocale(defaultTask.Result);
				}
			}
			UI.SettingsMenu.SettingsLanguage.Reload();
			defaultTask.Dispose();
			localeTask?.Dispose();
			// Incrementing the version is the signal that text and dropdown components poll in
			// order to retranslate.
			SavedVariables.Get.LocaleVersion++;
		}

		public static string GetLocaleFile(string locale)
		{
			// A null locale falls back to the current instance's locale, then to en-US.
			return "gamedata/localization/" + (locale ?? Instance.locale ?? "en-US") + ".json";
		}

		public static void ClearLocale()
		{
			LocaleNode = new JSONNode(NodeType.Object);
			Coverage = 0;
		}

		/// <summary>
		/// Only the four known sections are copied and other top-level keys are ignored. A null
		/// node does nothing.
		/// </summary>
		public static void LoadAdditionalLocale(JSONNode node)
		{
			if (node == null) {
				return;
			}
			if (Coverage == 0) {
				Coverage = node.GetAsOrDefault<double> ("coverage", 0.0);
			}
			JSONNode subNode;
			if (node.TryGetChild("hints", out subNode))
			{
				if (!LocaleNode.TryGetChild("hints", out var subNode2))
				{
					subNode2 = new JSONNode(NodeType.Object);
					LocaleNode["hints"] = subNode2;
				}
				MergeRecursive(subNode2, subNode);
			}
			if (node.TryGetChild("sentences", out subNode))
			{
				if (!LocaleNode.TryGetChild("sentences", out var subNode2))
				{
					subNode2 = new JSONNode(NodeType.Object);
					LocaleNode["sentences"] = subNode2;
				}
				MergeRecursive(subNode2, subNode);
			}
			if (node.TryGetChild("types", out subNode))
			{
				if (!LocaleNode.TryGetChild("types", out var subNode2))
				{
					subNode2 = new JSONNode(NodeType.Object);
					LocaleNode["types"] = subNode2;
				}
				MergeRecursive(subNode2, subNode);
			}
			if (node.TryGetChild("typeuses", out subNode))
			{
				if (!LocaleNode.TryGetChild("typeuses", out var subNode2))
				{
					subNode2 = new JSONNode(NodeType.Object);
					LocaleNode["typeuses"] = subNode2;
				}
				MergeRecursive(subNode2, subNode);
			}
		}

		/// <summary>
		/// Adds into goal only what it lacks. Objects recurse; a string value is copied when its
		/// label is absent and the text does not start with _MISSING_; any other value is dropped.
		/// Example: goal {a:"x"} merged with {a:"y", b:"z"} yields {a:"x", b:"z"}.
		/// </summary>
		private static void MergeRecursive(JSONNode goal, JSONNode toMerge)
		{
			if (toMerge == null || toMerge.NodeType != NodeType.Object || toMerge.ChildCount == 0)
			{
				return;
			}
			for (int i = 0; i < toMerge.ChildCount; i++)
			{
				toMerge.TryGetChild(i, out var label, out var child);
				if (child.NodeType == NodeType.Object)
				{
					if (!goal.TryGetChild(label, out var child2))
					{
						child2 = new JSONNode(NodeType.Object);
						goal[label] = child2;
					}
					MergeRecursive(child2, child);
				}
				else if (child.NodeType == NodeType.Value && child.BareObject.GetType() == typeof(string) && !child.GetAs<string>().StartsWith("_MISSING_") && !goal.TryGetChild(label, out var unused))
				{
					goal[label] = child;
				}
			}
		}

		public static string GetTranslation(string input)
		{
			if (!LocaleNode.TryGetChild("sentences", out var subNode))
			{
				return input;
			}
			if (TryGetSentence(subNode, input, 0, out var result))
			{
				return result;
			}
			return input;
		}

		/// <summary>
		/// Unlike GetTranslation, this reports a miss instead of returning the key.
		/// </summary>
		public static bool TryGetTranslation(string input, out string output) {
			if(!LocaleNode.TryGetChild("sentences", out var subNode)) {
				output = null;
				return false;
			}
			return TryGetSentence(subNode, input, 0, out output);
		}

		public static string GetTranslationFormat(string input, object arg0)
		{
			// An untranslated key is itself used as the format string.
			input = GetTranslation(input);
			return string.Format(input, arg0);
		}

		public static string GetTranslationFormat(string input, object arg0, object arg1)
		{
			input = GetTranslation(input);
			return string.Format(input, arg0, arg1);
		}

		public static string GetTranslationFormat(string input, object arg0, object arg1, object arg2)
		{
			input = GetTranslation(input);
			return string.Format(input, arg0, arg1, arg2);
		}

		public static string GetTranslationFormat(string input, object arg0, object arg1, object arg2, object arg3)
		{
			input = GetTranslation(input);
			return string.Format(input, arg0, arg1, arg2, arg3);
		}

		public static string GetTypeTranslation(ushort type)
		{
			return GetTypeTranslation(ItemTypes.GetType(type));
		}

		public static string GetTypeTranslation(ItemTypes.ItemType itemType)
		{
			string result;
			if (!LocaleNode.TryGetChild("types", out var subNode))
			{
				ItemTypes.IndexLookup.TryGetNamePrintable(itemType.ItemIndex, out result);
				return result;
			}
			// Walks up the parent chain to the nearest type that has a translation. If none has
			// one, the original type's printable name is used.
			ItemTypes.ItemType itemType2 = itemType;
			while (true)
			{
				if (subNode.TryGetAs(itemType.Name, out result))
				{
					break;
				}
				itemType = itemType.ParentItemType;
				if (itemType == null)
				{
					ItemTypes.IndexLookup.TryGetNamePrintable(itemType2.ItemIndex, out result);
					break;
				}
			}
			return result;
		}

		public static string GetTypeUse(ushort type)
		{
			if(TryGetTypeUse(ItemTypes.GetType(type), out var use))
				return use;
			return string.Empty;
		}

		public static bool TryGetTypeUse(ItemTypes.ItemType type, out string use) {
			if(LocaleNode.TryGetChild("typeuses", out var typeUses) && typeUses.TryGetAs(type.Name, out use)) {
				// Wrapped in italics and quotes as rich text for display.
				use = "<i>\"" + use + "\"</i>";
				return true;
			}
			use = null;
			return false;
		}

		private static bool TryGetSentence(JSONNode locale, string key, int keyIndex, out string result)
		{
			if (locale == null || locale.NodeType != NodeType.Object || locale.ChildCount == 0)
			{
				result = null;
				return false;
			}
			if (key == null)
			{
				Log.WriteWarning("Null key!");
				result = null;
				return false;
			}
			// This is the length of the sub key that starts at keyIndex and runs up to the next
			// dot or the end. Example for "menu.play.title": keyIndex 0 gives 4 ("menu"), keyIndex
			// 5 gives 4 ("play"), and keyIndex 10 gives 5 ("title"). An empty key or a trailing
			// dot gives a length of 0 and fails.
			int subKeyLength = ScanSubKeySeparatorIndex(key, keyIndex + 1) -keyIndex;
			if (subKeyLength <= 0)
			{
				result = null;
				return false;
			}
			if (locale.TryGetChild(key, keyIndex, subKeyLength, out var child))
			{
				// When this sub key reaches the end of the key, the child is the leaf; otherwise
				// the search descends past the dot.
				if (keyIndex + subKeyLength >= key.Length)
				{
					if (child.NodeType != NodeType.Value)
					{
						Log.WriteWarning("Locale key " + key + " resolved to a non-value node with last subkey " + key.Substring(keyIndex, subKeyLength));
					}
					result = child.GetAs<string>();
					return true;
				}
				return TryGetSentence(child, key, keyIndex + subKeyLength + 1, out result);
			}
			result = null;
			return false;
		}

		private static int ScanSubKeySeparatorIndex(string key, int subStart)
		{
			for (int i = subStart; i < key.Length; i++)
			{
				if (key[i] == '.')
				{
					return i;
				}
			}
			// With no dot found, the sub key runs to the end of the string.
			return key.Length;
		}
	}
}
