/*
 * Holds the record of a mod once it is loaded, and the shape of the entries read from modInfo JSON
 * files. The outer ModDescription keeps a mod's name, version and assembly, and builds its type
 * list only on first read. ModInfoJSONContent.ModDescription mirrors one entry of a modInfo file,
 * with nested structs for the JSON files it lists and for its dependencies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using System;

using System.Reflection;
using System.Reflection.Emit;

using System.Security.Cryptography;
using System.Collections.Concurrent;

using System.ComponentModel;
// ReSharper disable InconsistentNaming

public static partial class ModLoader
{
	public class ModDescription
	{
		public string name;
		Type[] types = null;
		public string assemblyPath = null;
		public Assembly LoadedAssembly {get; private set;}
		public bool HasAssembly {get { return LoadedAssembly != null; }}

		/// <summary>
		/// Calls GetTypes once and keeps the array, so later reads reuse it. An assembly must
		/// already be set through LoadAssembly or SetAssembly.
		/// </summary>
		public Type[] LoadedAssemblyTypes{
			get{
				if(types == null)
				{
					types = LoadedAssembly.GetTypes();
				}
				return types;
			}
		}
		public VersionTracker.Version version;
		public JObject customJSON = null;

		public bool loadedSuccesfully = false;
		public bool marksGameModded = false;

		public void LoadAssembly()
		{
			// Loads from assemblyPath, so that field has to be filled in before this is called.
			SetAssembly(Assembly.LoadFrom(assemblyPath));
		}

		public void SetAssembly(Assembly assembly)
		{
			LoadedAssembly = assembly;
		}
	}
	//deserialized as [ModDescription*]
	public struct ModInfoJSONContent
	{
		/// <summary>
		/// A modInfo file holds a JSON array of mod entries, and this array receives the whole
		/// file.
		/// </summary>
		public ModInfoJSONContent.ModDescription[] Root;
		
		public class ModDescription
		{
			//inner classes/structs
			public struct JSONFile
			{
				public string fileType;
				/// <summary>
				/// Passed on as the index argument to the callback registered for fileType.
				/// </summary>
				[DefaultValue(0)]
				public int index;
				public string relativePath;
				public string absolutePath;			
			}

			public struct Dependency 
			{
				public string name;
				public string minversion;
			}
			//--

			public string[] compatibleversions;
			public string name;
			public string description;

			[DefaultValue(false)]//minimum possible serialization, no need to have this.
			public bool enableddefault;
			[DefaultValue(true)]//minimum possible serialization, no need to have this.
			public bool isoptional;
			[DefaultValue(true)]//minimum possible serialization, no need to have this.
			public bool marksgamemodded;

			/// <summary>
			/// The version text is later parsed by VersionTracker.Version.TryParse, and entries
			/// that fail to parse are logged.
			/// </summary>
			[DefaultValue("0.0.0.0")]
			public string version;
			public JObject[] jsonFiles;
			public JObject custom;
			public string dllpath;
			public Dependency[] dependencies;
		}
	}
}
