/*
 * Finds mod info files, chooses which version of each mod to keep, tracks which mods each world
 * enables, and wires tagged mod methods into ordered callback lists. GetModSettings scans the mods
 * folder and any workshop folders in parallel and parses each modInfo.json. It drops older copies
 * of mods that share a name and pairs the result with the world's modstate.json in a
 * ModLoadingState. Initialize registers the running assembly as the first loaded mod and runs
 * ParseAssembly, which hands static methods tagged with ModCallbackAttribute to the matching
 * handler in Callbacks. Callbacks.Create must fill the handler table first, or those methods find
 * no handler, and SortAll then orders each handler's list through ModCallbackSorter.
 * AsyncPatchLoader collects patches made directly or on background tasks and returns them sorted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections.Concurrent;

using System.Threading.Tasks;
using System.Collections;
using System.Text;
using Steamworks;
using System.CodeDom.Compiler;

public static partial class ModLoader
{
	//contents is taken to be JSON of type Mod[] if this file exists in the mod
	static string MOD_INFO_FILENAME = "modInfo.json";
	/// <summary>
	/// These paths go straight into the list of info files with workshop ID 0, without any
	/// directory search.
	/// </summary>
	static List<string> BUILTIN_INFOS = new List<string>(){ "gamedata/" + MOD_INFO_FILENAME };

	//mod folder is always ./mods, this cannot be overridden because an expectation for it exists due to editor workshop upload stuff.
	static string MOD_FOLDER = "gamedata/mods/";
	
	/// <summary>
	/// Stays null until Initialize runs, and each call to Initialize replaces it with a new list.
	/// </summary>
	static List<ModDescription> loadedMods;
	public static List<ModDescription> LoadedMods{ get{ return loadedMods; } }

	/// <summary>
	/// Keyed by the fileType string of a JSON file entry. TryLoadModJSONFile looks up the handler
	/// here and passes it the resolved path, the entry's index and the raw entry object.
	/// </summary>
	static Dictionary<string, Action<string, int, JObject>> JSONFilesCallbacks = new Dictionary<string, Action<string, int, JObject>>();

	public static void Initialize()
	{
		loadedMods = new List<ModDescription>();
		// The game's own assembly is entered as a mod so its tagged methods go through the same
		// ParseAssembly path as mod assemblies. Its assemblyPath stays null, so OnAssemblyLoaded
		// callbacks found here receive null.
		ModDescription desc = new ModDescription();
		desc.SetAssembly(Assembly.GetExecutingAssembly());
		desc.name = "welremex.game";
		desc.version = VersionTracker.Current;
		desc.loadedSuccesfully = true;
		loadedMods.Add(desc);
		try
		{
			// A failure while parsing is logged instead of thrown, so startup goes on and SortAll
			// still runs.
			ParseAssembly(desc);
		}
		catch(Exception e)
		{
			Log.WriteException("Error parsing assembly {0}:", e, desc.name);
		}

		// Sorting runs after registration, so callbacks are put into dependency order before any
		// handler invokes them.
		Callbacks.SortAll();
	}

	/// <summary>
	/// The world config file is read on its own task while the mod folders are scanned. The
	/// returned task joins the two when it builds the ModLoadingState.
	/// </summary>
	public static Task<ModLoadingState> GetModSettings(string worldFolder, List<(ulong workshopID, string fullPath)> workshopPaths = null){

		//First load fetch the worldmet entries
		var modConfigTask = Task.Run<ModLoadingState.ModConfigurationFile>(()=>{
			// With no world folder, an empty JSON object is parsed, so no saved entries are read
			// from disk.
			return worldFolder == null
			? JSONHelper.DeserializeFromString< ModLoadingState.ModConfigurationFile >("{}")
			: JSONHelper.Deserialize< ModLoadingState.ModConfigurationFile >(Path.Combine(worldFolder, "modstate.json"));
		});

		// The base mods folder always comes first and carries workshop ID 0. Any workshop folders
		// supplied are appended after it.
		var modFolders = new List<(ulong workshopID, string fullPath)>()
			{
				(0, MOD_FOLDER),
			};
		if(workshopPaths != null){
			modFolders.AddRange(workshopPaths);
		}
		return Task.Run<ModLoadingState>(()=>{

			//Iterate through the mod folders, starting with builtin mods, and then all mods.
			var modInfos = new List<(ulong workshopID, string path)>(BUILTIN_INFOS.Select(item => (0UL, item)));
			//but note they won't be ordered that way because we're doing parallel operations to get modinfo files.

			modFolders.AsParallel().ForAll((tuple)=>{
				string path = tuple.fullPath;
				ulong workshopID = tuple.workshopID;
				try
				{
					// The search is recursive, so nested mod folders are found. Each hit is tagged
					// with its folder's workshop ID, and the lock is needed because the folders
					// are searched in parallel against one List.
					var newInfoFiles = Directory.GetFiles(path, MOD_INFO_FILENAME, SearchOption.AllDirectories);
					// The null-conditional comparison is false when the result is null, so nothing
					// is added in that case.
					if(newInfoFiles?.Length > 0)
					lock(modInfos){
						modInfos.AddRange(newInfoFiles.Select(file => (workshopID,file)));
					}
				}
				catch(Exception e)
				{
					// A folder that is missing or unreadable is logged and skipped. The other
					// folders are still searched.
					Log.WriteException("Exception searching modinfos at " + path + ":", e);
				}
			});

			var results = new List<ModLoadingState.ModInfoFile>();
			// Each info file is parsed in parallel. Files that deserialize to null are dropped,
			// and a file that throws is logged without stopping the others.
			modInfos.AsParallel().ForAll((tuple)=>{
				try{
					var modInfoContent = new ModInfoJSONContent();
					modInfoContent.Root = JSONHelper.Deserialize< ModInfoJSONContent.ModDescription[] >(tuple.path);
					if(modInfoContent.Root != null)
					{
						var file = new ModLoadingState.ModInfoFile(){
							Content = modInfoContent,
							Path = tuple.path,
							ModID = new PublishedFileId_t(tuple.workshopID),
						};
						lock(results){
							results.Add(file);
						}
					}
				}
				catch(Exception e)
				{
					Log.WriteException("Exception loading modinfo json " + tuple.path + ":", e);
				}
			});

			//order by workshop id, then by path, as the parallel loading leaves them unordered.
			results.Sort((a, b) => {
				// Workshop ID 0, the base folder, sorts before workshop mods, and the path breaks
				// ties. For example, (0, "gamedata/mods/a/modInfo.json") comes before (5,
				// "x/modInfo.json"). The order matters because the version pick below keeps the
				// first copy when versions are equal.
				int comparison = a.ModID.CompareTo(b.ModID);
				if(comparison != 0)
					return comparison;
				return a.Path.CompareTo(b.Path);
			});

			//keep only the best version of each mod.
			var bestversions = new Dictionary<string, (ModInfoJSONContent.ModDescription desc, VersionTracker.Version version)>();
			// Only parsed versions enter bestversions. An entry whose version fails to parse is
			// logged, but it is neither kept here nor put in removals, so it stays in the results.
			var removals = new List<ModInfoJSONContent.ModDescription>();
			foreach (var desc in results.SelectMany(file => file.Content.Root))
			{
				if(VersionTracker.Version.TryParse(desc.version, out var version))
				{
					if(bestversions.TryGetValue(desc.name, out var current))
					{
						// The first version seen is kept unless a later one is newer. For example,
						// mod A at 1.0 in the mods folder and A at 1.2 from the workshop puts the
						// 1.0 entry into removals. With equal versions, the later entry is
						// removed.
						if(version.IsNewerThan(current.version)){
							removals.Add(current.desc);
							bestversions[desc.name] = (desc, version);
						}
						else
							removals.Add(desc);
					}
					else
						bestversions[desc.name] = (desc, version);
				}
				else{
					Log.WriteError("Could not parse [" + desc.version + "] as a version for mod named " + desc.name);
				}
			}
			if(removals.Count > 0)
			{
				// Each removed description is matched by reference against the file arrays. The
				// scan runs backwards over files so that results.RemoveAt(j) does not shift any
				// file still to be visited.
				for (int i = 0; i < removals.Count; i++)
				{
					var desc = removals[i];
					bool wasfound = false;
					for (int j = results.Count-1; j >= 0; j--)
					{
						var file = results[j];
						for (int k = file.Content.Root.Length-1; k >= 0; k--)
						{
							if(file.Content.Root[k] == desc)
							{
								wasfound = true;
								// The array is replaced with the one RemoveAt returns, so the
								// file's Root no longer holds that entry.
								file.Content.Root = file.Content.Root.RemoveAt(k);
								break;
							}
						}
						if(wasfound)
						{
							//remove the file entirely if there are no mods anymore
							if(file.Content.Root.Length == 0)
								results.RemoveAt(j);
							break;
						}
					}

					if(!wasfound){
						Log.WriteError("Somehow couldn't find mod " + desc.name + " v " + desc.version + " to remove it from loading");
					}
				}
			}
			

			// Reading modConfigTask.Result blocks until the world config has been parsed.
			var modLoadingState = new ModLoadingState {
				ModInfoFiles = results,
				WorldConfigFile = modConfigTask.Result,
			};
			// Copies each saved Enabled flag into EnabledNew so that edits start from the stored
			// state.
			modLoadingState.PostParse();

			return modLoadingState;
		});
	}

	public static void TryLoadModJSONFile(JObject fileDescription, string infoDirectory)
	{
			// The raw object is converted into the JSONFile struct. An exception here is not
			// caught in this method.
			var file = fileDescription.ToObject< ModInfoJSONContent.ModDescription.JSONFile >(JSONHelper.DefaultSerializer);
			string path = null;
			// relativePath wins over absolutePath and is joined to the info file's directory with
			// "/". If neither is set, path stays null and the callback still receives that null.
			if(file.relativePath != null){
				path = infoDirectory + "/" + file.relativePath;
			}
			else if(file.absolutePath != null)
			{
				path = file.absolutePath;
			}

			// A null fileType makes the Dictionary lookup throw ArgumentNullException. An unknown
			// type only logs a warning.
			if(JSONFilesCallbacks.TryGetValue(file.fileType, out Action<string, int, JObject> fileCallback))
			{
				try
				{
					// Exceptions from the handler are logged so that one bad file does not stop
					// the caller's loop.
					fileCallback(path, file.index, fileDescription);
				}
				catch(Exception e)
				{
					Log.WriteException("Exception handling jsonfile type " + file.fileType + ":", e);
				}
				
			}
			else{
				Log.WriteWarning("Unexpected mod json type " + file.fileType + " for file at " + path);
			}
	}

	/// <summary>
	/// Returns true as soon as one version in the list either IsNewerThan or IsSubVersionOf the
	/// given triple. An empty list returns false.
	/// </summary>
	static bool VersionAtLeast(List<VersionTracker.Version> list, int major, int minor, int maintanance)
	{
		for (int i = 0; i < list.Count; i++)
		{
			if(!list[i].IsNewerThan(major, minor, maintanance))
			{
				if(!list[i].IsSubVersionOf(major, minor, maintanance))
				{
					continue;
				}
				
			}
			return true;
		}
		return false;
	}

	public static void ParseAssembly(ModDescription assembly)
	{
		// Only types carrying ModManagerAttribute are searched, inherited marks included.
		// Exceptions are caught per type and per method, so one bad method is logged and the rest
		// still register.
		foreach(Type type in assembly.LoadedAssemblyTypes)
		{
			try
			{
				bool isDefined = type.IsDefined(typeof(ModManagerAttribute), true);
				if(isDefined)
				{
					// Only static methods are scanned, public or not. GetDelegate binds no
					// instance, so instance methods could not be used.
					foreach(MethodInfo info in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
					{
						try
						{
							if(info.IsDefined(typeof(ModCallbackAttribute), true))
							{
								//I don't know why this chooes to return an array of everything.
								var callbackAttributes = (ModCallbackAttribute[])info.GetCustomAttributes(typeof(ModCallbackAttribute), true);

								// One delegate is built per method and shared by each callback
								// attribute on that method, since AllowMultiple lets a method
								// register for several callback types.
								var @delegate = GetDelegate(info);

								for (int i = 0; i < callbackAttributes.Length; i++)
								{
									// OnAssemblyLoaded callbacks run right away with the
									// assembly's path and are never stored. The delegate must be
									// an Action<string>, or the cast throws and the method-level
									// catch logs it.
									if(callbackAttributes[i].CallbackType == EModCallbackType.OnAssemblyLoaded)
									{
										((Action<string>)@delegate)(assembly.assemblyPath);
									}
									else
									{
										// Callback types that have no handler in the table, such
										// as None, are skipped without a message.
										if(Callbacks.TryGetHandler(callbackAttributes[i].CallbackType, out ModCallbackHandlerBase handler))
										{
											// The provides-for and depends-on attributes on the
											// method become the child and parent links that the
											// sorter later resolves by name.
											handler.AddCallback(
												del: @delegate,
												callback: callbackAttributes[i],
												providesFor: info.GetCustomAttributes<ModCallbackProvidesForAttribute>(),
												dependsOn: info.GetCustomAttributes<ModCallbackDependsOnAttribute>()
											);
										}
									}


								}

							}
						}
						catch(Exception e)
						{
							Log.WriteException("Error loading mod method: {0}.{1}", e, info.DeclaringType.FullName, info.Name);
						}

					}
				}
			}
			catch(Exception e)
			{
				Log.WriteException("Error loading type: {0}", e, type.FullName);
			}
		}
	}

	static Delegate GetDelegate(MethodInfo info){
		// The Action type is built from the parameter types, so a static void F(string s) gives
		// Action<string> and a method without parameters gives Action. A method that returns a
		// value does not match that type, and CreateDelegate throws.
		return Delegate.CreateDelegate(
			Expression.GetActionType(info.GetParameters().Select(p => p.ParameterType).ToArray()),
			info // instance is being ignored because info is static
		);
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	/// <summary>
	/// ModCallbackAttribute - Tells the game that this method is ready to accept information.
	/// </summary>
	public class ModCallbackAttribute : Attribute {
		/// <summary>
		/// Chooses which handler the method is registered to.
		/// </summary>
		public EModCallbackType CallbackType { get; }


		/// <summary>
		/// The name that other callbacks refer to in ModCallbackProvidesFor and
		/// ModCallbackDependsOn attributes. The sorter also uses it to break ties between equal
		/// indexes.
		/// </summary>
		public string Identifier { get; }

		[ModDocumentation("Lower index comes first (after satisfying dependencies)")]
		public float Index { get; }

		/// <summary>
		/// Index defaults to 0.
		/// </summary>
		public ModCallbackAttribute(EModCallbackType type, string identifier)
			: this(type, identifier, 0)
		{ }

		public ModCallbackAttribute(EModCallbackType type, string identifier, float index)
		{
			this.CallbackType = type;
			this.Identifier = identifier;
			this.Index = index;
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	/// <summary>
	/// Added to <see cref="ModCallbackAttribute"/> marked methods and declared which callbacks within the game callbacks the method wishes to run *before*.
	/// </summary>
	public class ModCallbackProvidesForAttribute : Attribute 
	{
		/// <summary>
		/// Becomes a child link. The sorter adds this method as a parent of the named callback, so
		/// this method runs first.
		/// </summary>
		public string CallbackName { get; }
		/// <summary>
		/// An optional link whose target is not registered is ignored silently. A required one logs
		/// a warning and is then ignored too.
		/// </summary>
		public bool IsOptional { get; }

		public ModCallbackProvidesForAttribute(string name)
			: this(name, false)
		{ }
		public ModCallbackProvidesForAttribute(string name, bool isOptional)
		{
			this.CallbackName = name;
			this.IsOptional = isOptional;
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	/// <summary>
	/// Added to <see cref="ModCallbackAttribute"/> marked methods and declared which callbacks within the game callbacks the method wishes to run <i>after</i> <br></br>
	/// </summary>
	public class ModCallbackDependsOnAttribute : Attribute {

		/// <summary>
		/// Becomes a parent link. The named callback must be placed before this method.
		/// </summary>
		public string CallbackName { get; }
		public bool IsOptional { get; }

		public ModCallbackDependsOnAttribute(string name)
			: this(name, false)
		{ }

		public ModCallbackDependsOnAttribute(string name, bool isOptional)
		{
			this.CallbackName = name;
			this.IsOptional = isOptional;
		}
	}

	/// <summary>
	/// ParseAssembly only looks at methods in types marked with this attribute. Tagged methods in
	/// unmarked types are never registered.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
	/// <summary>
	/// ModManagerAttribute - The mod manager attribute tells the mod loader this class contains at least 1 <see cref="ModCallbackAttribute"/> marked set of methods.
	/// </summary>
	public class ModManagerAttribute : Attribute 
	{

	};

	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class ModDocumentationAttribute : Attribute
	{
		/// <summary>
		/// Read by Callbacks.GenerateDocumentation from the EModCallbackType members. Each string
		/// becomes one line of the output.
		/// </summary>
		public List<string> Documentation { get; private set; }

		public ModDocumentationAttribute(string str)
		{
			Documentation = new List<string>(){ str };
		}

		public ModDocumentationAttribute(params string[] str)
		{
			Documentation = new List<string>(str);
		}

		public ModDocumentationAttribute(List<string> str)
		{
			// Keeps the caller's list itself, not a copy.
			Documentation = str;
		}
	}

	/// <summary>
	/// The numeric values are the keys in Callbacks' handler table. None has no handler, so methods
	/// tagged with it are skipped.
	/// </summary>
	public enum EModCallbackType
	{
		None = 0,


		[ModDocumentation("The string arg is the path of the assembly containing the callback's method",
			"Called directly upon discovering a method with this attribute, during assembly parsing.")]
		OnAssemblyLoaded = 1,

		[ModDocumentation("Called after parsing all modinfo files")]
		AfterModsLoaded = 2,

		[ModDocumentation("Called once for each type that is being registered to ItemTypes")]
		OnItemTypeRegistered = 3,

		[ModDocumentation("Called inside unity's LateUpdate method")]
		OnLateUpdate = 4,

		OnConnectionScreenDone = 101,

		OnMainMenuLoaded = 102,

		OnOriginShift = 103,

		OnUpdate = 104,

		[ModDocumentation("Called early on in unity's Update method")]
		OnUpdateStart = 107,

		OnPlayerPositionReceived = 105,

		AfterItemTypesDefined = 106,

		OnBlockChange = 108,


		[ModDocumentation("Called in the quit method queue")]
		OnQuit = 120
	};

	#region patching
	/// <summary>
	/// Index sets the default sort order. A value of int.MaxValue marks a patch that is never
	/// applied.
	/// </summary>
	public interface IPatch { int Index { get; } };

	/// <summary>
	/// Patches can be added from any thread through the concurrent bags, which keep no insertion
	/// order. The final order comes only from the sort in PrepareConsume, and patches with equal
	/// keys come out in no set order.
	/// </summary>
	public class AsyncPatchLoader<TPatch> where TPatch : IPatch
	{
		/// <summary>
		/// When null, patches are sorted by Index ascending.
		/// </summary>
		Func<IEnumerable<TPatch>, IOrderedEnumerable<TPatch>>	Sorter  = null;
		ConcurrentBag<Task<IEnumerable<TPatch>>>				AsyncPatches = new ConcurrentBag<Task<IEnumerable<TPatch>>>();
		ConcurrentBag<IEnumerable<TPatch>>						Patches = new ConcurrentBag<IEnumerable<TPatch>>();

		public AsyncPatchLoader()
		{
		}
		public AsyncPatchLoader(Func<IEnumerable<TPatch>, IOrderedEnumerable<TPatch>> sorter)
		{
			Sorter = sorter;
		}
		/// <summary>
		/// Any exception inside func stays in the task until PrepareConsume waits on it. There it
		/// is logged and that task adds no patches.
		/// </summary>
		public void AddPatchAsync(Func<IEnumerable<TPatch>> func)
		{
			//Task.Run performs the method on another thread, where exceptions do nothing unless consumed specifically here. 
			AsyncPatches.Add(Task.Run(func));//This is basically a wrapper to `new Task()` at first, and the Run version starts on another thread immediately. 
		}

		public void AddPatchAsync(Func<TPatch> func)
		{
			// A single patch whose Index is int.MaxValue is dropped here and never reaches the
			// consumer.
			AsyncPatches.Add(Task.Run(() => {
				var patch = func();
				if(patch.Index != int.MaxValue) return Enumerable.Repeat(patch, 1);
				else return Enumerable.Empty<TPatch>();
			}));
		}

		/// <summary>
		/// Wrapped as a one-item sequence so it can be flattened together with the lists from the
		/// other overloads.
		/// </summary>
		public void AddPatch(TPatch patch)
		{
			Patches.Add(Enumerable.Repeat(patch, 1));
		}
		public void AddPatch(IEnumerable<TPatch> patch)
		{
			Patches.Add(patch);
		}

		/// <summary>
		/// Each patch is handled on its own. A throwing action is logged and the next patch still
		/// runs, and patches with Index int.MaxValue are skipped.
		/// </summary>
		public void Consume(Action<TPatch> action)
		{
			foreach(var item in PrepareConsume())
			{
				try
				{
					if(item.Index != int.MaxValue)
						action(item);
				}
				catch(Exception e)
				{
					Log.WriteException("Exception consuming a patch of type " + typeof(TPatch).Name + "!", e);
				}


			}
		}

		/// <summary>
		/// This overload filters nothing and catches nothing, so the action sees every sorted
		/// patch, including any with Index int.MaxValue.
		/// </summary>
		public void Consume(Action<IOrderedEnumerable<TPatch>> action)
		{
			action(PrepareConsume());
		}

		/// <summary>
		/// The bags are never emptied, so a second consume yields the same patches again. The query
		/// is deferred, so the waits on async tasks happen while the caller enumerates the result,
		/// not when this method returns.
		/// </summary>
		IOrderedEnumerable<TPatch> PrepareConsume()
		{
			try
			{
				// Takes a snapshot of the tasks present at this moment. Tasks added later are not
				// part of this result.
				var tasks = AsyncPatches.ToArray();
				var sortableItems = Patches.SelectMany(patchlist => patchlist).Concat(tasks.SelectMany(task =>{

					if(task == null) return Enumerable.Empty<TPatch>();
					try 
					{
						// Logs once for every 100 ms that the task is still unfinished. A faulted
						// task throws from Wait, and the catch below turns that into an empty
						// contribution.
						while(!task.Wait(100)) //Guarantees running on the main thread because this function is done on the main thread and this one is the one that's waiting.
						{
							Log.Write("Waiting for patches of type " + typeof(TPatch).Name + " to load...");
						}
						// A task that returns a null sequence adds nothing instead of failing the
						// flatten.
						return task.Result ?? Enumerable.Empty<TPatch>(); //ifTaskResult is null, return empty list to be flattened
					}
					catch(Exception e)
					{
						Log.WriteException("Exception getting the result of an async patch of type " + typeof(TPatch).Name + "!", e);
						return Enumerable.Empty<TPatch>();
					}
				}));

				// Patches with equal Index keep no defined order between them, because the bags
				// they came from are unordered.
				return Sorter == null ? sortableItems.OrderBy(patch => patch.Index) : Sorter(sortableItems); //sort them all by default
			}
			catch(Exception e)
			{
				// On failure the caller gets an empty ordered sequence, so its consumers simply do
				// nothing.
				Log.WriteException("Exception gathering patches of type " + typeof(TPatch).Name + "!", e);
				//Returns an empty one if an exception occurs while processing the produced set. This would effectively stop the callback consumers of that process from doing anything.
				return Enumerable.Empty<TPatch>().OrderBy(bla => bla); //This does not throw exceptions.
			}
		}
	}
	#endregion

	
	public class ModLoadingState
	{
		/// <summary>
		/// Filled by GetModSettings after older duplicates have been removed, sorted by workshop ID
		/// and then path.
		/// </summary>
		public List<ModInfoFile> ModInfoFiles;
		public ModConfigurationFile WorldConfigFile;

		/// <summary>
		/// Because this is a struct, setting Entries inside its methods only lasts when the method
		/// is called through the WorldConfigFile field itself, as ModLoadingState does.
		/// </summary>
		public struct ModConfigurationFile{
			//can not be "null" container zero initialize struct
			public List<ModConfigurationFile.Entry> Entries;//Never save `EnabledNew` as false, rule of thumb. 

			public enum EGetEntryResult{
				Unknown, 
				Error, 
				Success,
				VersionChange,
				NewInstall,
				Missing,

			};

			/// <summary>
			/// If the file has a valid workshop ID, the first pass needs both ID and name to match.
			/// The second pass matches on name alone and overwrites the stored entry's WorkshopID
			/// with the current one, so a mod that moved between folders keeps its saved state.
			/// </summary>
			public EGetEntryResult GetEntry(ModInfoFile file, ModInfoJSONContent.ModDescription mod, bool addIfMissing, out Entry entry){
				// A null Entries is replaced with an empty list, even when no entry is added.
				if(Entries != null){
					if(file.ModID != PublishedFileId_t.Invalid)
					for (int i = 0; i < Entries.Count; i++)
					{
						if(Entries[i].WorkshopID == file.ModID.m_PublishedFileId && string.Equals(Entries[i].ModName, mod.name))
						{
							entry = Entries[i];
							entry.WorkshopID = file.ModID.m_PublishedFileId;
							// Entry is a class, so setting WorkshopID above changes the stored
							// entry directly.
							return Found(entry.ModVersionLastKnown, mod.version);
						}
					}
					for (int i = 0; i < Entries.Count; i++)
					{
						if(string.Equals(Entries[i].ModName, mod.name))
						{
							entry = Entries[i];
							entry.WorkshopID = file.ModID.m_PublishedFileId;
							return Found(entry.ModVersionLastKnown, mod.version);
						}
					}
				}
				else
					Entries = new List<Entry>();

				// The not-found path returns a null entry together with Missing.
				if(!addIfMissing)
				{
					entry = null;
					return EGetEntryResult.Missing;
				}

				//was not found in entries
				entry = new Entry { 
					ModName = mod.name,
					Enabled = false,
					EnabledNew = mod.enableddefault,
					ModVersionLastKnown = "---",
					WorkshopID = file.ModID.m_PublishedFileId,
				};
				// A new entry starts with Enabled false, EnabledNew taken from enableddefault, and
				// a last-known version of "---". Found reads that marker as a new install on later
				// lookups.
				Entries.Add(entry);
				return EGetEntryResult.NewInstall;
			}

			private static EGetEntryResult Found(string lastKnownVersion, string installedVersion)
			{
				// A last-known value of "---" means the entry was never saved with a real version,
				// so it counts as a new install. Any other text that fails to parse is an error.
				if(!VersionTracker.Version.TryParse(lastKnownVersion, out var lknownver))
				{
					if(lastKnownVersion == "---") //if last time this was missing, then it's a new install.
						return EGetEntryResult.NewInstall;
					Log.WriteWarning("Could not parse version " + lastKnownVersion + " correctly.");
					return EGetEntryResult.Error;
				}
				// An installed version of "---" reports Missing. This is the only path where
				// GetEntry returns Missing together with a non-null entry.
				if(!VersionTracker.Version.TryParse(installedVersion, out var installedver))
				{
					if(installedVersion == "---")
						return EGetEntryResult.Missing;
					Log.WriteWarning("Could not parse version " + installedVersion + " correctly.");
					return EGetEntryResult.Error;
				}
				if(installedver != lknownver)
					return EGetEntryResult.VersionChange;

				return EGetEntryResult.Success;
			}

			/// <summary>
			/// Reference to remove should be obtained by calling <see cref="GetEntry(ModInfoFile, ModInfoJSONContent.ModDescription, bool, out Entry)"/>
			/// </summary>
			public void RemoveEntry(Entry entry){
				if(Entries == null) return;
				Entries.Remove(entry);
			}

			public class Entry{
				public string ModName;
				public string ModVersionLastKnown;

				/// <summary>
				/// Holds the Steam published file ID, and 0 for mods outside the workshop.
				/// </summary>
				public UInt64 WorkshopID;
				public bool Enabled;
				/// <summary>
				/// Only Enabled is written to disk. PostParse copies Enabled into EnabledNew on
				/// load, and Serialize copies it back before writing.
				/// </summary>
				[JsonIgnore]
				public bool EnabledNew;
			}
		}

		public class ModInfoFile{
			public string Path;
			public ModInfoJSONContent Content;
			public PublishedFileId_t ModID;
		}

		/// <summary>
		/// Flattens files into (file, mod) pairs again on every enumeration, with no caching.
		/// </summary>
		public IEnumerable<(ModInfoFile, ModInfoJSONContent.ModDescription)> ModDescriptions =>
					ModInfoFiles.SelectMany(file => file.Content.Root.Select(mod => (file, mod)))
					;
		/// <summary>
		/// Returns the first match in ModInfoFiles order. Same-name duplicates with parseable
		/// versions were already removed, so usually only one match exists.
		/// </summary>
		public bool TryGetModByName(string name, out (ModInfoFile file, ModInfoJSONContent.ModDescription mod) foundMod)
		{
			foreach (var pair in ModDescriptions)
			{
				if(pair.Item2.name == name)
				{
					foundMod = pair;
					return true;
				}
			}
			foundMod = default;
			return false;
		}

		public void PostParse()
		{
			if(WorldConfigFile.Entries != null)
				foreach(var item in WorldConfigFile.Entries){
					item.EnabledNew = item.Enabled;
				}
		}

		public void StartSerialize(string worldName, bool updateLastKnownVersions)
		{
			// Hands the write over as work that Application must finish before quitting.
			Application.StartAsyncQuitToComplete(()=>{
				Serialize(worldName, updateLastKnownVersions);
			});
		}

		/// <param name="updateLastKnownVersions">Whether to update the version that is remembered from loaded modstate. Should be true unless saving for the first time.</param>
		public void Serialize(string worldName, bool updateLastKnownVersions){
			// The file always goes under gamedata/savegames/<worldName>/modstate.json, and its
			// directory is created first.
			string path = "gamedata/savegames/" + worldName + "/modstate.json";
			IOHelper.CreateDirectoryFromFile(path);

			//Remove disabled entries of missing mods, and update the remembered versions.
			foreach (var (file, mod) in ModDescriptions)
			{
				// addIfMissing is false so that saving never creates entries.
				var result = WorldConfigFile.GetEntry(file, mod, false, out var entry);
				if(entry != null)
				{
					// An entry is dropped only when it is disabled and the installed version reads
					// "---". Otherwise, when requested, the last-known version is set to the
					// current one, so a later load reports Success instead of VersionChange.
					if(!entry.EnabledNew && result == ModConfigurationFile.EGetEntryResult.Missing)
					{
						WorldConfigFile.RemoveEntry(entry);
					}
					else if(updateLastKnownVersions)
					{
						entry.ModVersionLastKnown = mod.version;
					}
				}	
			}

			// Entries can still be null if no mods were found and GetEntry never ran. An empty
			// list makes the file hold an empty "entries" array.
			if(WorldConfigFile.Entries == null)
				WorldConfigFile.Entries = new List<ModConfigurationFile.Entry>();
			// Commits the pending choices, so Enabled is what gets written.
			foreach(var item in WorldConfigFile.Entries){
				item.Enabled = item.EnabledNew;
			}

			JObject obj = new JObject(){
				["entries"] = JArray.FromObject(WorldConfigFile.Entries, JSONHelper.DefaultSerializer),
			};

			// The output is an object with one "entries" array. It is read back later through the
			// Entries field.
			JSONHelper.SerializeToken(path, obj);
		}
	}

	/// <summary>
	/// Parents must come before this callback and Children after it. CallbackSortIndex orders
	/// callbacks that have no link between them.
	/// </summary>
	public struct ModCallbackDescription
	{
		public string Name;
		public ModCallbackRelationship[] Parents;
		public ModCallbackRelationship[] Children;
		public float CallbackSortIndex;
	}

	public struct ModCallbackRelationship{
		public string Target;
		public bool IsOptional;
	}

	/// <summary>
	/// Reorders a handler's delegate array and its description array together in place. Callbacks
	/// are placed by dependency first, then by index, then by name.
	/// </summary>
	static class ModCallbackSorter{

		struct NodePointer{
			public Node Target;
			public bool IsOptional;
		}

		
		class Node{
			public int ArrayIndex;
			/// <summary>
			/// Holds only the links that are still open. RemoveReferencesTo deletes a link once its
			/// target has been placed.
			/// </summary>
			public List<NodePointer> Parents;

			public void AddParent(Node target, bool isOptional){
				if(Parents == null) Parents = new List<NodePointer>();
				Parents.Add(new NodePointer{ IsOptional = isOptional, Target = target });
			}
		}

		/// <summary>
		/// Able to solve dependency tree's that don't contain loops or duplicate names.<br></br>
		/// (We can only log what it sees at that point when a duplicate names, there's no way for the sorter to know which one you meant.)<br></br>
		/// </summary>
		public static void Sort<T>(EModCallbackType type, T[] array, ModCallbackDescription[] descriptions){
			// array and descriptions are parallel, and descriptions needs at least array.Length
			// items. With fewer than two callbacks there is nothing to reorder.
			if(array.Length < 2)
				return;

			var nodesLookup = new Dictionary<string, Node>(array.Length);
			var nodes = new List<Node>(array.Length);//create array of nodes
			for (int i = 0; i < array.Length; i++)
			{
				var desc = descriptions[i];
				var node = new Node()
				{
					ArrayIndex = i
				};
				// A repeated name overwrites the earlier lookup, so every reference to that name
				// resolves to the last callback that carries it.
				nodesLookup[desc.Name] = node;
				nodes.Add(node);
			}
			// Gives the priority order used when picking a callback that is ready. For example,
			// ("b", 0), ("a", 0) and ("z", -1) sort to z, a, b.
			nodes.Sort((a,b) => {
				var descA = descriptions[a.ArrayIndex];
				var descB = descriptions[b.ArrayIndex];
				int index = descA.CallbackSortIndex.CompareTo(descB.CallbackSortIndex);//Sort by index first
				if(index != 0)
					return index;
				return descA.Name.CompareTo(descB.Name);//then alphabetically
			});
			// Child links are turned into parent links on the child node, so from here on the
			// ordering only has to check Parents.
			for (int i = 0; i < nodes.Count; i++)
			{
				var node = nodes[i];
				var desc = descriptions[node.ArrayIndex];
				if(desc.Parents != null){
					for (int j = 0; j < desc.Parents.Length; j++)
					{
						var parent = desc.Parents[j];
						if(nodesLookup.TryGetValue(parent.Target, out var other))
						{
							node.AddParent(other, parent.IsOptional);
						}
						else if(!parent.IsOptional)
						{
							Log.WriteWarning($"Could not find parent {parent.Target} for callback {desc.Name} of type {type}, ignoring the reference.");
						}
					}

				}
				if(desc.Children != null){
					for (int j = 0; j < desc.Children.Length; j++)
					{
						var child = desc.Children[j];
						if(nodesLookup.TryGetValue(child.Target, out var other))
						{
							other.AddParent(node, child.IsOptional);
						}
						else if(!child.IsOptional)
						{
							Log.WriteWarning($"Could not find child {child.Target} for callback {desc.Name} of type {type}, ignoring the reference.");
						}
					}

				}
			}
			// The next output slot in array. Each placed callback is swapped into it, and then it
			// moves forward.
			int sorted = 0;
			var uniqueParentNodes = new HashSet<Node>();
			while(nodes.Count > 0)
			{
				// When no callback can be placed, a loop is assumed. The first remaining node is
				// placed anyway so the loop still ends.
				if(!TryGetFirst(out var target))
				{
					target = nodes[0]; 
					Log.WriteWarning($"Could not sort callback for type {type} properly, likely a loop in them. One of them: {descriptions[target.ArrayIndex].Name}. Inserting that one anyway.");
				}

				// The swap must come before the node is removed, because it uses the node's
				// ArrayIndex and fixes the index of whichever node it displaces.
				SwapArrayElements(target.ArrayIndex);
				RemoveReferencesTo(target);
				nodes.Remove(target);
			}
			
			// Scans the remaining nodes in priority order. A node with no open parents is taken at
			// once. Otherwise a parent-free ancestor of that node is taken, with the lowest index
			// first. For example, if A (index 0) depends on B (index 1), A comes first in the
			// scan, but B is returned.
			bool TryGetFirst(out Node found)
			{
				for (int i = 0; i < nodes.Count; i++)
				{
					var node = nodes[i];
					//no parents, fine
					if(node.Parents == null || node.Parents.Count == 0) 
					{
						found = node;
						return true;
					}

					// The set is reused for each node and must be cleared, or it would keep
					// ancestors of the nodes already scanned.
					uniqueParentNodes.Clear();
					BuildHashSet(node);
					found = uniqueParentNodes.OrderBy(parent => descriptions[parent.ArrayIndex].CallbackSortIndex)
										.ThenBy(parent => descriptions[parent.ArrayIndex].CallbackSortIndex)
										.Where(parent => parent.Parents == null || parent.Parents.Count == 0)
										.FirstOrDefault();

					// If every ancestor still has open parents, which only happens inside a loop,
					// the scan moves on to the next node.
					if(found != null)
						return true;
				}
				found = null;
				return false;
			}

			// Collects every ancestor reachable through open parent links into uniqueParentNodes.
			void BuildHashSet(Node node)
			{
				//no parents, done
				if(node.Parents == null || node.Parents.Count == 0) return;

				for (int i = 0; i < node.Parents.Count; i++)
				{
					var parent = node.Parents[i].Target;

					// Add returns false for a node already collected, which stops the recursion
					// from running forever on loops.
					if(parent != null && uniqueParentNodes.Add(parent))//so we only recurse once per node, and we can sort
						BuildHashSet(parent);
				}
			}


			// Moves the element at index i into slot sorted in both arrays, swapping the two. For
			// example, with sorted 0 and i 3, items 0 and 3 trade places, and the node that
			// pointed at 0 now points at 3.
			void SwapArrayElements(int i)
			{
				var arrayContents = array[sorted];
				var descContents = descriptions[sorted];
				array[sorted] = array[i];
				descriptions[sorted] = descriptions[i];
				array[i] = arrayContents;
				descriptions[i] = descContents;
				// Node indexes have to follow the swap, or later swaps would move the wrong
				// elements.
				foreach (var node in nodesLookup.Values)
				{
					if(node.ArrayIndex == sorted)
					{
						node.ArrayIndex = i;
					}
					else if(node.ArrayIndex == i)
					{
						node.ArrayIndex = sorted;
					}
				}
				sorted++;
			}

			// Unblocks callbacks that were waiting on the placed node. Only the remaining nodes
			// are visited, and the placed node is taken out of the list right after.
			void RemoveReferencesTo(Node node)
			{
				for (int i = 0; i < nodes.Count; i++)
				{
					var n = nodes[i];
					if(n.Parents != null){
						// The loop runs backwards so that RemoveAt does not skip the next link.
						for (int j = n.Parents.Count-1; j >= 0; j--)
						{
							if(n.Parents[j].Target == node)
							{
								n.Parents.RemoveAt(j);
							}
							
						}
					}
				}
			}

		}
	}

	//Contrary to it's name, ModCallbackHandler encapsulates an event
	//Named this way to hopefully hide it from people that shouldn't be messing with it.
	public abstract class ModCallbackHandlerBase
	{
		/// <summary>
		/// Chooses which slot in Callbacks this handler fills, and appears in log and documentation
		/// text.
		/// </summary>
		public abstract EModCallbackType Type{ get; }
		/// <summary>
		/// Returns the handler's stored array, so its order is the order in which callbacks run.
		/// </summary>
		public abstract Delegate[] Delegates{ get; }
		public abstract ModCallbackDescription[] CallbackDescriptions{ get; }
		public abstract void AddCallback(Delegate del, ModCallbackDescription description);
		/// <summary>
		/// Turns the attributes into a description. ProvidesFor becomes Children, DependsOn becomes
		/// Parents, Identifier becomes the name and Index becomes the sort index.
		/// </summary>
		public void AddCallback(Delegate del, ModCallbackAttribute callback, IEnumerable<ModCallbackProvidesForAttribute> providesFor, IEnumerable<ModCallbackDependsOnAttribute> dependsOn)
		{
			AddCallback(del, new ModCallbackDescription
			{
				Children = providesFor.Select(
				attr => new ModCallbackRelationship{
					Target = attr.CallbackName,
					IsOptional = attr.IsOptional,
				}
				).ToArray(),
				Parents = dependsOn.Select(attr =>
				new ModCallbackRelationship{
					Target = attr.CallbackName,
					IsOptional = attr.IsOptional,
				}).ToArray(),
				Name = callback.Identifier,
				CallbackSortIndex = callback.Index,
			});
		}
		/// <summary>
		/// Must run after the callbacks are added, because Invoke follows array order.
		/// </summary>
		public abstract void Sort();
	};
	/// <summary>
	/// Stores parameterless callbacks in two parallel arrays. Sort reorders both arrays together,
	/// so index i always pairs a delegate with its own description.
	/// </summary>
	public class ModCallbackHandler : ModCallbackHandlerBase{

		Action[] Actions;
		ModCallbackDescription[] Descriptions;

		public override EModCallbackType Type { get; }
		public override Delegate[] Delegates{ 
			get {
				return Actions;
			}
		}


		UnityEngine.Profiling.CustomSampler Sampler;

		public override ModCallbackDescription[] CallbackDescriptions => Descriptions;

		public ModCallbackHandler(EModCallbackType type)
		{
			Type = type;
			Sampler = UnityEngine.Profiling.CustomSampler.Create(string.Format("ModCallback:{0}", type));
			Actions = new Action[0];
			Descriptions = new ModCallbackDescription[0];
		}

		public override void Sort()
		{
			ModCallbackSorter.Sort(Type, Actions, Descriptions);
		}

		/// <summary>
		/// Runs the callbacks in their current array order. Each one sits in its own try, so one
		/// exception is logged and the rest still run.
		/// </summary>
		public void Invoke(){
			for (int i = 0; i < Actions.Length; i++)
			{
				try
				{
					Actions[i]();
				}
				catch(Exception ex)
				{
					Log.WriteException(string.Format("Exception in callback of type: {0}, (method {1} from {2})", Type, Actions[i].Method.Name, Actions[i].Method.DeclaringType.AssemblyQualifiedName), ex);
				}
			}
			return;
		}

		public void AddCallback(Action action, ModCallbackDescription description){
			// Registration throws on any thread other than the main one.
			if(!ThreadManager.IsMainThread)
				throw new Exception("Can only add callbacks on the main thread!");
			// Both arrays are replaced by the ones Append returns and must grow together to stay
			// parallel.
			Actions = Actions.Append(action);
			Descriptions = Descriptions.Append(description);
		}

		/// <summary>
		/// A delegate with the wrong signature throws InvalidCastException. When the call comes
		/// from ParseAssembly, its per-method catch logs this.
		/// </summary>
		public override void AddCallback(Delegate del, ModCallbackDescription description)
		{
			if(del is Action action)
				this.AddCallback(action, description);
			else
				throw new InvalidCastException($"Delegate {description.Name} must be castable to {typeof(Action)} to register to {Type}");			
		}
	}
	/// <summary>
	/// Same as the parameterless handler, except that Invoke passes one argument to every callback.
	/// </summary>
	public class ModCallbackHandler<T1> : ModCallbackHandlerBase{

		Action<T1>[] Actions;
		ModCallbackDescription[] Descriptions;

		public override EModCallbackType Type { get; }
		public override Delegate[] Delegates => Actions;
		UnityEngine.Profiling.CustomSampler Sampler;
		public override ModCallbackDescription[] CallbackDescriptions => Descriptions;

		public ModCallbackHandler(EModCallbackType type){
			Type = type;
			Sampler = UnityEngine.Profiling.CustomSampler.Create(string.Format("ModCallback:{0}", type));
			Actions = new Action<T1>[0];
			Descriptions = new ModCallbackDescription[0];
		}

		public override void Sort()
		{
			ModCallbackSorter.Sort(Type, Actions, Descriptions);
		}

		public void Invoke(T1 arg0){
			for (int i = 0; i < Actions.Length; i++)
			{
				try
				{
					Actions[i](arg0);
				}
				catch(Exception ex)
				{
					Log.WriteException(string.Format("Exception in callback of type: {0}, (method {1} from {2})", Type, Actions[i].Method.Name, Actions[i].Method.DeclaringType.AssemblyQualifiedName), ex);
				}
			}
			return;
		}

		public void AddCallback(Action<T1> action, ModCallbackDescription description){
			if(!ThreadManager.IsMainThread)
				throw new Exception("Can only add callbacks on the main thread!");
			Actions = Actions.Append(action);
			Descriptions = Descriptions.Append(description);
		}

		public override void AddCallback(Delegate del, ModCallbackDescription description)
		{
			if(del is Action<T1> action)
				this.AddCallback(action, description);
			else
				throw new InvalidCastException($"Delegate {description.Name} must be castable to ${typeof(Action<T1>)} to register to {Type}");
		}
	}

	/// <summary>
	/// Same as the parameterless handler, with two arguments per invocation.
	/// </summary>
	public class ModCallbackHandler<T1, T2> : ModCallbackHandlerBase{

		Action<T1, T2>[] Actions;
		ModCallbackDescription[] Descriptions;
		public override EModCallbackType Type { get; }
		public override Delegate[] Delegates => Actions;
		UnityEngine.Profiling.CustomSampler Sampler;
		public override ModCallbackDescription[] CallbackDescriptions => Descriptions;

		public ModCallbackHandler(EModCallbackType type){
			Type = type;
			Sampler = UnityEngine.Profiling.CustomSampler.Create(string.Format("ModCallback:{0}", type));
			Actions = new Action<T1, T2>[0];
			Descriptions = new ModCallbackDescription[0];
		}

		public override void Sort()
		{
			ModCallbackSorter.Sort(Type, Actions, Descriptions);
		}

		public void Invoke(T1 arg0, T2 arg1){
			for (int i = 0; i < Actions.Length; i++)
			{
				try
				{
					Actions[i](arg0, arg1);
				}
				catch(Exception ex)
				{
					Log.WriteException(string.Format("Exception in callback of type: {0}, (method {1} from {2})", Type, Actions[i].Method.Name, Actions[i].Method.DeclaringType.AssemblyQualifiedName), ex);
				}
			}
			return;
		}

		public void AddCallback(Action<T1, T2> action, ModCallbackDescription description)
		{
			if(!ThreadManager.IsMainThread)
				throw new Exception("Can only add callbacks on the main thread!");
			Actions = Actions.Append(action);
			Descriptions = Descriptions.Append(description);
		}

		public override void AddCallback(Delegate del, ModCallbackDescription description)
		{
			if(del is Action<T1, T2> action)
				this.AddCallback(action, description);
			else
				throw new InvalidCastException($"Delegate {description.Name} must be castable to ${typeof(Action<T1, T2>)} to register to {Type}");
		}
	}
	/// <summary>
	/// Same as the parameterless handler, with three arguments per invocation.
	/// </summary>
	public class ModCallbackHandler<T1, T2, T3> : ModCallbackHandlerBase{

		Action<T1, T2, T3>[] Actions;
		ModCallbackDescription[] Descriptions;
		public override EModCallbackType Type { get; }
		public override Delegate[] Delegates => Actions;
		UnityEngine.Profiling.CustomSampler Sampler;
		public override ModCallbackDescription[] CallbackDescriptions => Descriptions;

		public ModCallbackHandler(EModCallbackType type){
			Type = type;
			Sampler = UnityEngine.Profiling.CustomSampler.Create(string.Format("ModCallback:{0}", type));
			Actions = new Action<T1, T2, T3>[0];
			Descriptions = new ModCallbackDescription[0];
		}

		public override void Sort()
		{
			ModCallbackSorter.Sort(Type, Actions, Descriptions);
		}

		public void Invoke(T1 arg0, T2 arg1, T3 arg2){
			for (int i = 0; i < Actions.Length; i++)
			{
				try
				{
					Actions[i](arg0, arg1, arg2);
				}
				catch(Exception ex)
				{
					Log.WriteException(string.Format("Exception in callback of type: {0}, (method {1} from {2})", Type, Actions[i].Method.Name, Actions[i].Method.DeclaringType.AssemblyQualifiedName), ex);
				}
			}
			return;
		}

		public void AddCallback(Action<T1, T2, T3> action, ModCallbackDescription description){
			if(!ThreadManager.IsMainThread)
				throw new Exception("Can only add callbacks on the main thread!");
			Actions = Actions.Append(action);
			Descriptions = Descriptions.Append(description);
		}

		public override void AddCallback(Delegate del, ModCallbackDescription description)
		{
			if(del is Action<T1, T2, T3> action)
				this.AddCallback(action, description);
			else
				throw new InvalidCastException($"Delegate {description.Name} must be castable to ${typeof(Action<T1, T2, T3>)} to register to {Type}");
		}
	}
	//Named this way to hopefully hide it from people that shouldn't be messing with it.
	public static class Callbacks{

		/// <summary>
		/// Keyed by the enum's integer value. Create fills it, and TryGetHandler and SortAll read
		/// it.
		/// </summary>
		static Dictionary<int, ModCallbackHandlerBase> CallbackHandlers = new Dictionary<int, ModCallbackHandlerBase>();

		/// <summary>
		/// These fields stay null until Create runs. Create pairs each field with the enum member
		/// of the same name.
		/// </summary>
		public static ModCallbackHandler<string> OnAssemblyLoaded;
		public static ModCallbackHandler<List<ModDescription>> AfterModsLoaded;
		public static ModCallbackHandler<ItemTypes.ItemType> OnItemTypeRegistered;
		public static ModCallbackHandler OnLateUpdate;
		public static ModCallbackHandler OnConnectionScreenDone;
		public static ModCallbackHandler OnMainMenuLoaded;
		public static ModCallbackHandler<Welremex.Vector3Int> OnOriginShift;
		public static ModCallbackHandler OnUpdate;
		public static ModCallbackHandler OnUpdateStart;
		public static ModCallbackHandler<UnityEngine.Vector3> OnPlayerPositionReceived;
		public static ModCallbackHandler AfterItemTypesDefined;
		public static ModCallbackHandler<Welremex.Vector3Int, ushort, ushort> OnBlockChange;
		public static ModCallbackHandler OnQuit;


		/// <summary>
		/// Returns false for any callback type that Create has not registered.
		/// </summary>
		public static bool TryGetHandler(EModCallbackType type, out ModCallbackHandlerBase handler)
		{
			return CallbackHandlers.TryGetValue((int)type, out handler);
		}

		/// <summary>
		/// Each call builds new handlers, replacing both the fields and the table entries, so
		/// callbacks registered earlier are dropped. The order of the calls here does not affect
		/// the order of callbacks.
		/// </summary>
		public static void Create(){
			Helper(ref OnAssemblyLoaded, EModCallbackType.OnAssemblyLoaded);
			Helper(ref AfterModsLoaded, EModCallbackType.AfterModsLoaded);
			Helper(ref OnItemTypeRegistered, EModCallbackType.OnItemTypeRegistered);
			Helper(ref OnLateUpdate, EModCallbackType.OnLateUpdate);
			Helper(ref OnUpdateStart, EModCallbackType.OnUpdateStart);
			Helper(ref OnQuit, EModCallbackType.OnQuit);
			Helper(ref OnConnectionScreenDone, EModCallbackType.OnConnectionScreenDone);
			Helper(ref OnMainMenuLoaded, EModCallbackType.OnMainMenuLoaded);
			Helper(ref OnOriginShift, EModCallbackType.OnOriginShift);
			Helper(ref OnUpdate, EModCallbackType.OnUpdate);
			Helper(ref OnPlayerPositionReceived, EModCallbackType.OnPlayerPositionReceived);
			Helper(ref AfterItemTypesDefined, EModCallbackType.AfterItemTypesDefined);
			Helper(ref OnBlockChange, EModCallbackType.OnBlockChange);
			
		}
		//We do this here because some modders insist they need to sort their own callbacks manually
		//That is poppy cock because they don't.
		public static void SortAll()
		{
			// Each registered handler is sorted on its own, since callbacks only depend on others
			// of the same type.
			foreach (var handler in CallbackHandlers.Values)
			{
				handler.Sort();
			}
		}

		static void Helper(ref ModCallbackHandler position, EModCallbackType type){
			position = new ModCallbackHandler(type);
			// The field and the table entry point to the same handler object, so callbacks added
			// through either one are visible through both.
			CallbackHandlers[(int)type] = position;
		}
		static void Helper<T1>(ref ModCallbackHandler<T1> position, EModCallbackType type){
			position = new ModCallbackHandler<T1>(type);
			CallbackHandlers[(int)type] = position;
		}
		static void Helper<T1, T2>(ref ModCallbackHandler<T1, T2> position, EModCallbackType type){
			position = new ModCallbackHandler<T1, T2>(type);
			CallbackHandlers[(int)type] = position;
		}
		static void Helper<T1, T2, T3>(ref ModCallbackHandler<T1, T2, T3> position, EModCallbackType type){
			position = new ModCallbackHandler<T1, T2, T3>(type);
			CallbackHandlers[(int)type] = position;
		}


		//for documentation purposes, like with opcodes.
		//Resides here for no reason other than there isn't anywhere else I wanted to spam this function into.
		public static void GenerateDocumentation(){
			// Overwrites the file each time it runs and writes one section per registered handler.
			// Lines end in two spaces, which force line breaks in Markdown.
			using (StreamWriter sw = new StreamWriter("gamedata/help/mod_callbacks.md", false, Encoding.UTF8))
			using (var codeProvider = CodeDomProvider.CreateProvider("CSharp"))
			foreach (var handler in CallbackHandlers.Values)
			{
				var type = handler.Type;

				sw.WriteLine("CallbackType: `{0}`  ", type);
				sw.WriteLine("=======  ");

				// Delegates returns the handler's own typed array, so its element type is the
				// concrete delegate type, such as Action<string> for OnAssemblyLoaded. CodeDom
				// formats that type as C# text.
				var delType = new System.CodeDom.CodeTypeReference(handler.Delegates.GetType().GetElementType());
				sw.WriteLine("Method type: " + codeProvider.GetTypeOutput(delType) + "  ");

				// The text comes from the ModDocumentation attribute on the enum member, if it has
				// one.
				if(type.TryGetAttributeOfType<ModDocumentationAttribute >(out var documentation))
				{
					foreach (var item in documentation.Documentation)
					{
						sw.WriteLine(item + "  ");
					}
				}
				var descs = handler.CallbackDescriptions;
				var dels = handler.Delegates;
				if(descs != null && descs.Length > 0)
				{
					sw.WriteLine($"Registered callbacks: {descs.Length}  ");
					for (int i = 0; i < descs.Length; i++)
					{
						var desc = descs[i];
						// Each line pairs a callback's name with its declaring type and method.
						// The index is printed only when it is not 0.
						sw.WriteLine($"{i}.\t'{desc.Name}' -> '{dels[i].Method.DeclaringType.FullName}.{dels[i].Method.Name}' {(desc.CallbackSortIndex != 0 ? "index: " + desc.CallbackSortIndex : "")}  ");
						if((desc.Parents?.Length ?? 0) > 0)
						{
							for (int j = 0; j < desc.Parents.Length; j++)
							{
								var parent = desc.Parents[j];
								// FindIndex gives the position of the named callback in the sorted
								// list, or -1 when no registered callback has that name.
								sw.WriteLine($"\t\t Parent @ {Array.FindIndex(descs, other => other.Name == parent.Target)} {(parent.IsOptional ? "(optional)":"")}: '{parent.Target}'  ");
							}
						}
						if((desc.Children?.Length ?? 0) > 0)
						{
							for (int j = 0; j < desc.Children.Length; j++)
							{
								var child = desc.Children[j];
								sw.WriteLine($"\t\t Child @ {Array.FindIndex(descs, other => other.Name == child.Target)} {(child.IsOptional ? "(optional)":"")}: '{child.Target}'  ");
							}
						}
					}
				}
				else
				{
					// Handlers with no callbacks still get a section, with this placeholder line.
					sw.WriteLine("No registered uses  ");
				}
				sw.WriteLine();
				sw.WriteLine();
			}
		}
	}

}
