/*
 * Converts JSON text to JSONNode trees and back, and maps JSONNode trees to .NET objects and back.
 * File writes go to a sibling ".csnew" file, with retries, which is then swapped in with a
 * ".csbak" backup. Reads wrap a file or string in a JSONTextReader and parse it recursively,
 * choosing each parser from the next non-whitespace character. For object mapping, reflection
 * builds one delegate per Type and caches it in a concurrent dictionary. Collection and field
 * delegates look up the delegates for their element or field types in the same cache when called,
 * and attributes at the end select fields, keys, defaults and custom methods.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Welremex.JSON
{
  public static partial class JSON
  {
    #region Serialize and String Logic

    /// <summary>
    /// Once the arguments pass validation, every failure is logged and swallowed, so the caller
    /// cannot tell whether the file changed. For example, "data/save.json" is written to
    /// "data/save.json.csnew" and then swapped in, keeping "data/save.json.csbak".
    /// </summary>
    public static void Serialize(string filePath, JSONNode rootNode, int prettyprint = 2)
    {
      if (rootNode == null)
        throw new ArgumentNullException("rootNode", "is null");

      if (string.IsNullOrEmpty(filePath))
        throw new ArgumentException("is null or empty", "filePath");

      // EndsWith here is case-sensitive, so a path ending in ".JSON" is rejected.
      if (!filePath.EndsWith(".json"))
        throw new ArgumentException("Path does not end in .json: " + filePath);

      string newfile = filePath + ".csnew";
      string bakfile = filePath + ".csbak";

      // Also covers TrySafeReplaceFile, so a failed swap is only logged with the path.
      try
      {
        bool succeeded = false;
        // Seven attempts with a 50 ms pause after each failure, which adds at most about 350 ms of
        // sleeping before giving up.
        for (int i = 0; i < 7; i++)
        {
          try
          {
            // A failure to create the directory is only logged; the write below is still attempted
            // and reports its own error.
            Welremex.Helpers.IOHelper.CreateDirectoryFromFile(newfile);
          }
          catch (Exception exception)
          {
            Log.WriteException("Error trying to make directory;", exception);
          }

          try
          {
            // FileMode.Create truncates any ".csnew" left over from an earlier failed run.
            using (FileStream jsonFile = File.Open(newfile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
              // Anything formatted through the writer's FormatProvider uses the invariant culture,
              // which keeps output independent of the machine's locale.
              using (StreamWriter writer = new JSONStreamWriter(jsonFile, CultureInfo.InvariantCulture))
              {
                SerializeToWriter(rootNode, writer, prettyprint);
                writer.Flush();
                // Flush(true) forces the bytes to disk before the temporary file replaces the real
                // one.
                jsonFile.Flush(true);
              }
            }

            succeeded = true;
            break;
          }
          catch (Exception exception)
          {
            Log.WriteException(string.Format("Error serializing json @ {0}, retrying (try {1}):", filePath, i), exception);
            System.Threading.Thread.Sleep(50);
          }
        }
        // The swap happens only after a complete write. If all seven attempts fail, the original
        // file is left untouched.
        if (succeeded)
          Welremex.Helpers.IOHelper.TrySafeReplaceFile(newfile, filePath, bakfile);
      }
      catch (Exception exception)
      {
        Log.WriteException("Error serializing json (@{0}): ", exception, filePath);
      }
    }

    /// <summary>
    /// Writes the node tree and ends it with a newline. The writer is flushed and disposed by the
    /// caller, not here.
    /// </summary>
    public static void SerializeToWriter(JSONNode rootNode, TextWriter writer, int prettyprint = 2)
    {
      if (rootNode == null)
        throw new ArgumentNullException("rootNode", "is null");

      if (writer == null)
        throw new ArgumentNullException("writer", "is null");

      rootNode.Serialize(writer, 1, prettyprint);
      writer.WriteLine();
    }

    /// <summary>
    /// Defaults to prettyprint 0, unlike the file path's default of 2.
    /// </summary>
    public static string SerializeToString(JSONNode rootNode, int prettyprint = 0)
    {
      if (rootNode == null)
        throw new ArgumentNullException("rootNode", "is null");

      using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
      {
        rootNode.Serialize(writer, 0, prettyprint);
        writer.Flush();
        return writer.GetStringBuilder().ToString();
      }
    }

    /// <summary>
    /// Returns the provider given to the constructor instead of the one StreamWriter would
    /// otherwise report.
    /// </summary>
    private class JSONStreamWriter : StreamWriter
    {
      private IFormatProvider format;
      public JSONStreamWriter(Stream stream, IFormatProvider format) : base(stream)
      {
        this.format = format;
      }

      public override IFormatProvider FormatProvider { get { return format; } }
    }
    #endregion

    #region Deserialize/String to JSONNode

    /// <summary>
    /// Returns false with node null in three cases: the file is missing and errorIfNonExistent is
    /// false, the file is zero bytes long, or all ten parse attempts fail. Bad path arguments
    /// always throw.
    /// </summary>
    public static bool Deserialize(string filePath, out JSONNode node, bool errorIfNonExistent = true)
    {
      if (string.IsNullOrEmpty(filePath))
        throw new ArgumentException("is null or empty", "filePath");

      if (!filePath.EndsWith(".json"))
        throw new ArgumentException("filePath does not end in .json: " + filePath);

      node = null;
      if (!File.Exists(filePath))
      {
        if (errorIfNonExistent)
          throw new ArgumentException("File does not exist: " + filePath, filePath);

        return false;
      }

      FileInfo info = new FileInfo(filePath);
      // An empty file counts as "no data" and is not logged as a parse error.
      if (info.Length == 0)
        return false;


      // Each attempt reopens the file, so a partly read stream is never reused. A malformed file
      // is also retried, gets logged ten times, and ends in false.
      for (int i = 0; i < 10; i ++)
      {
        try
        {
          using (StreamReader reader = File.OpenText(filePath))
          {
            node = DeserializeFromReader(reader);
            return true;
          }
        }
        catch (Exception exception)
        {
          Log.WriteException(string.Format("Error deserializing JSON file {0}; retrying (try {1});", filePath, i), exception);
          System.Threading.Thread.Sleep(50);
        }
      }

      return false;
    }

    /// <summary>
    /// Here errorIfMissing also decides whether bad path arguments throw or return null. Missing
    /// files and directories end the call at once without retrying, while other errors are retried
    /// ten times and then return null.
    /// </summary>
    public static JSONNode Deserialize(string filePath, bool errorIfMissing = true)
    {
      if (string.IsNullOrEmpty(filePath))
      {
        if (errorIfMissing)
          throw new ArgumentException("is null or empty", "filePath");
        return null;

      }

      if (!filePath.EndsWith(".json"))
      {
        if (errorIfMissing)
          throw new ArgumentException("filePath does not end in .json: " + filePath);
        return null;
      }

      for (int i = 0; i < 10; i++)
      {
        try
        {
          using (StreamReader reader = File.OpenText(filePath))
            return DeserializeFromReader(reader);
        }
        catch (FileNotFoundException)
        {
          if (errorIfMissing)
            throw;
          return null;
        }
        catch (DirectoryNotFoundException)
        {
          if (errorIfMissing)
            throw;
          return null;
        }
        catch(Exception exception)
        {
          Log.WriteException(string.Format("Error deserializing JSON file {0} (non-try version); retrying (try {1});", filePath, i), exception);
          System.Threading.Thread.Sleep(50);
        }
      }
      return null;
    }

    /// <summary>
    /// A null str makes the StringReader constructor throw ArgumentNullException.
    /// </summary>
    public static JSONNode DeserializeString(string str)
    {
      using (StringReader stringReader = new StringReader(str))
        return DeserializeFromReader(stringReader);
    }

    /// <summary>
    /// Reads exactly one value. Any text after that value is never examined, so trailing content
    /// does not cause an error.
    /// </summary>
    public static JSONNode DeserializeFromReader(TextReader jsonText)
    {
      using (JSONTextReader reader = new JSONTextReader(jsonText))
      {
        return ReadNode(reader);
      }
    }

    /// <summary>
    /// The loop body always returns or throws on its first pass. Empty input skips the loop and
    /// reaches the end-of-file exception, while whitespace-only input makes Peek throw
    /// InvalidOperationException instead.
    /// </summary>
    private static JSONNode ReadNode(JSONTextReader reader)
    {
      while (!reader.IsEmpty)
      {
        reader.SkipWhitespace();

        switch (reader.Peek())
        {
          case '"':
            return new JSONNode(ReadString(reader));
          case '{':
            return ReadObject(reader);
          case '[':
            return ReadArray(reader);
          // Only the first letter is matched case-insensitively. ReadTrue checks the rest in
          // lowercase, so "True" parses but "TRUE" throws.
          case 't':
          case 'T':
            return ReadTrue(reader);
          case 'f':
          case 'F':
            return ReadFalse(reader);
          case 'n':
          case 'N':
            return ReadNull(reader);
          case '-':
          case '0':
          case '1':
          case '2':
          case '3':
          case '4':
          case '5':
          case '6':
          case '7':
          case '8':
          case '9':
            return ReadNumber(reader);
          default:
            throw new Exception("Unexpected chars in .json, expected \", {, [, t, f or n. Got: " + reader.ErrorString);
        }
      }

      throw new Exception("Unexpected end of file, was still reading a node");
    }

    /// <summary>
    /// Commas are skipped wherever they appear, so input like {,"a":1,} is accepted. Any character
    /// other than a comma, a closing brace or a quote leaves the loop and throws.
    /// </summary>
    private static JSONNode ReadObject(JSONTextReader reader)
    {
      JSONNode root = new JSONNode(NodeType.Object);

      //get rid of the { char
      reader.Increment();

      while (true)
      {
        reader.SkipWhitespace();
        char c = reader.Peek();
        if (c == ',')
        {
          reader.Increment();
          continue;
        }
        else if (c == '}')
        {
          reader.Increment();
          return root;
        }
        else if (c == '"')
        {
          // ReadString consumes the opening quote itself, so the reader must still be positioned
          // on it here.
          string key = ReadString(reader);
          reader.SkipWhitespace();
          if (reader.Peek() != ':')
            throw new Exception("Expected ':', got: " + reader.ErrorString);

          reader.Increment();
          reader.SkipWhitespace();
          root.SetAs(key, ReadNode(reader));
        }
        else
          break;
      }
      throw new Exception("Expect '}', ',' or '\"' but got: " + reader.ErrorString);
    }

    /// <summary>
    /// Scans ahead with PeekAt offsets and consumes nothing until the closing quote, then removes
    /// everything with one Increment(dest). For example, with the remaining text a\"b" the builder
    /// gets a"b and dest ends at 5, which covers the closing quote.
    /// </summary>
    private static string ReadString(JSONTextReader reader)
    {
      //get rid of the " char
      reader.Increment();

      StringBuilder builder = new StringBuilder();
      int dest = 0;

      while (true)
      {
        char c1 = reader.PeekAt(dest);
        if (c1 == '"')
        {
          //skip the closing " also
          dest++;
          break;
        }

        if (c1 == '\\')
        {
          char c2 = reader.PeekAt(dest + 1);

          switch (c2)
          {
            case 'b':
              builder.Append('\b');
              break;
            case 'f':
              builder.Append((char)12);
              break;
            case 'n':
              builder.Append('\n');
              break;
            case 'r':
              builder.Append('\r');
              break;
            case 't':
              builder.Append('\t');
              break;
            case '\\':
              builder.Append('\\');
              break;
            case '\"':
              builder.Append('"');
              break;
            case '/':
              builder.Append('/');
              break;
            case 'u':
              builder.Append((char)int.Parse(new string(new[] { reader.PeekAt(dest + 2), reader.PeekAt(dest + 3), reader.PeekAt(dest + 4), reader.PeekAt(dest + 5) }), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
              dest += 4;
              break;
            default:
              // An unknown escape is logged, and both of its characters are dropped from the
              // result.
              Log.WriteError("Unsupported escape sequence:\\{0}", c2);
              break;
          }
          dest += 2;
          continue;
        }
        builder.Append(c1);
        dest++;
      }

      reader.Increment(dest);
      string result = builder.ToString();
      // Returns the already-interned instance when one exists, so text equal to an interned
      // literal shares it. The new string itself is not added to the intern pool.
      return string.IsInterned(result) ?? result;
    }

    /// <summary>
    /// Commas are skipped freely here too. Any other character starts an element, and running out
    /// of input makes Peek throw InvalidOperationException.
    /// </summary>
    private static JSONNode ReadArray(JSONTextReader reader)
    {
      JSONNode root = new JSONNode(NodeType.Array);
      //get rid of the [ char
      reader.Increment();

      while (true)
      {
        reader.SkipWhitespace();
        char c = reader.Peek();
        if (c == ',')
        {
          reader.Increment();
          continue;
        }
        else if (c == ']')
        {
          reader.Increment();
          return root;
        }

        root.AddToArray(ReadNode(reader));
      }
    }

    /// <summary>
    /// Counts characters from the set of digits, signs, '.', 'e' and 'E' without consuming them,
    /// and stops at the first character outside that set. For example, -12.5e3, counts 7 characters
    /// and becomes a double, while 42} becomes the long 42. If the number is the last text in the
    /// input, PeekAt throws, so some other character must follow it.
    /// </summary>
    private static JSONNode ReadNumber(JSONTextReader reader)
    {
      int numberChars = 0;
      bool isDouble = false;

      while (!reader.IsEmpty)
      {
        char c = reader.PeekAt(numberChars);
        switch (c)
        {
          case '.':
          case 'E':
          case 'e':
            isDouble = true;
            break;
          case '+':
          case '-':
          case '0':
          case '1':
          case '2':
          case '3':
          case '4':
          case '5':
          case '6':
          case '7':
          case '8':
          case '9':
            break;
          default:
            string number = reader.GetString(numberChars);

            if (isDouble)
              return new JSONNode(NodeType.Object).SetAs(number.ChangeType<double>());

            return new JSONNode(NodeType.Object).SetAs(number.ChangeType<long>());
        }
        numberChars++;
      }
      throw new Exception("Unexpected end of file stream while parsing number.");
    }

    /// <summary>
    /// ReadNode already matched the first letter. The next three must be lowercase, and four
    /// characters are consumed.
    /// </summary>
    private static JSONNode ReadTrue(JSONTextReader reader)
    {
      if (reader.PeekAt(1) != 'r' || reader.PeekAt(2) != 'u' || reader.PeekAt(3) != 'e')
        throw new Exception("Expected 'rue' after 't', but found: " + reader.ErrorString);

      reader.Increment(4);
      return new JSONNode(NodeType.Object).SetAs(true);
    }

    private static JSONNode ReadFalse(JSONTextReader reader)
    {
      if (reader.PeekAt(1) != 'a' || reader.PeekAt(2) != 'l' || reader.PeekAt(3) != 's' || reader.PeekAt(4) != 'e')
        throw new Exception("Expected 'alse' after 'f', but found: " + reader.ErrorString);

      reader.Increment(5);
      return new JSONNode(NodeType.Object).SetAs(false);
    }

    private static JSONNode ReadNull(JSONTextReader reader)
    {
      if (reader.PeekAt(1) != 'u' || reader.PeekAt(2) != 'l' || reader.PeekAt(3) != 'l')
        throw new Exception("Expected 'ull' after 'n', but found: " + reader.ErrorString);

      reader.Increment(4);
      // The null literal becomes a node constructed from a null value.
      return new JSONNode(null);
    }
    #endregion

    #region JSONNode to Objects, Objects to JSONNode

    /// <summary>
    /// Holds one load delegate per Type, built by LoadFieldsDelegateGetter. Under concurrent calls,
    /// GetOrAdd may run the factory more than once, but only one result is stored.
    /// </summary>
    static ConcurrentDictionary<Type, Func<object, JSONNode, object>> StoredLoadFields = new ConcurrentDictionary<Type, Func<object, JSONNode, object>>(1, 10);

    /// <summary>
    /// Passes default(T). For a class that is null, so the pipeline creates a new instance; for a
    /// struct it is a boxed default value.
    /// </summary>
    public static T LoadFields<T>(JSONNode settings)
    {
      return (T)LoadFields(typeof(T), default(T), settings);
    }

    /// <summary>
    /// item must not be null. The returned object is the result to use: a post-parse method may
    /// replace it, and a struct argument is boxed, so the caller's own copy is not changed.
    /// </summary>
    public static object LoadFields(object item, JSONNode settings)
    {
      return LoadFields(item.GetType(), item, settings);
    }

    public static object LoadFields(Type type, object item, JSONNode settings)
    {
      return StoredLoadFields.GetOrAdd(type, LoadFieldsDelegateGetter)(item, settings);
    }




    //simple, as in, not needed reading the fields
    private static Type[] SimpleTypes = new Type[]
    {
      typeof(System.Enum),
      typeof(String),
      typeof(Decimal),
      typeof(DateTime),
      typeof(DateTimeOffset),
      typeof(TimeSpan),
      typeof(Guid),
      typeof(UnityEngine.Color),
      typeof(UnityEngine.Color32)
    };

    /// <summary>
    /// Simple types are converted as a whole from the node's value instead of field by field. For
    /// example, int, an enum, string, Guid, or int? (a Nullable of a simple type) all count as
    /// simple.
    /// </summary>
    private static bool IsSimple(Type type)
    {
      return
        type.IsPrimitive ||
        type.IsEnum ||
        SimpleTypes.ContainsByReference(type) ||
        Convert.GetTypeCode(type) != TypeCode.Object ||
        (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && IsSimple(type.GetGenericArguments()[0]));
    }


    /// <summary>
    /// Chooses the first case that fits, in this order: a simple type, a [ManualParseMethod] type,
    /// Dictionary&lt;,&gt;, List&lt;&gt;, an array, and otherwise the field-by-field pipeline.
    /// </summary>
    private static Func<object, JSONNode, object> LoadFieldsDelegateGetter(Type type)
    {
      if (IsSimple(type))
      {
        return delegate (object obj, JSONNode settings)
        {
          // Ignores any existing value in obj and converts the node's BareObject to the target
          // type.
          return settings.BareObject.ChangeType(type);
        };
      }

      if (((ManualParseMethod)Attribute.GetCustomAttribute(type, typeof(ManualParseMethod))) is ManualParseMethod manualparse && manualparse.MethodName != null)
      {
        try
        {
          // The static method must match Func<object, JSONNode, object>. If the signature does not
          // fit, CreateDelegate throws, which the catch below handles.
          return (Func<object, JSONNode, object>)(type.GetMethod(manualparse.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.CreateDelegate(typeof(Func<object, JSONNode, object>)));
        }
        catch(Exception exception)
        {
          Log.WriteException(string.Format("Type {0} has ManualParseMethod {1} but could not find the method or is not like {2}", type, manualparse.MethodName, typeof(Func<object, JSONNode, object>)), exception);
          //return a function that returns null so it doesn't keep on looking
          return (obj, node) => null;
        }
      }

      if(type.IsGenericType)
      {
        Type[] genericArguments = type.GetGenericArguments();
        // A dictionary is read from an array of {"key":…,"val":…} objects, the same shape
        // SaveFieldsDelegateGetter writes. A null or childless node gives an empty dictionary, and
        // a repeated key overwrites the earlier entry through the indexer.
        if(type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
          return delegate (object obj, JSONNode settings)
          {
            // These look-ups happen at call time, not build time, so the element types are only
            // built when a dictionary is actually loaded.
            Func<object, JSONNode, object> keyDelegate = StoredLoadFields.GetOrAdd(genericArguments[0], LoadFieldsDelegateGetter);
            Func<object, JSONNode, object> valDelegate = StoredLoadFields.GetOrAdd(genericArguments[1], LoadFieldsDelegateGetter);
            IDictionary resultDict = Activator.CreateInstance(type) as IDictionary;
            if(settings == null || settings.ChildCount == 0)
            {
              return resultDict;
            }
            foreach(JSONNode node in settings.LoopArray())
            {
              // Passing null as obj makes each key and value a freshly built object.
              resultDict[keyDelegate(null, node["key"])] = valDelegate(null, node["val"]);
            }
            return resultDict;
          };
        }
        // A null or childless node gives an empty list. Otherwise each array child is converted by
        // the element type's delegate.
        if(type.GetGenericTypeDefinition() == typeof(List<>))
        {
          return delegate (object obj, JSONNode settings)
          {
            Func<object, JSONNode, object> fieldDelegate = StoredLoadFields.GetOrAdd(genericArguments[0], LoadFieldsDelegateGetter);
            IList resultList = Activator.CreateInstance(type) as IList;
            if(settings == null || settings.ChildCount == 0)
            {
              return resultList;
            }
            foreach(JSONNode node in settings.LoopArray())
            {
              resultList.Add(fieldDelegate(null, node));
            }
            return resultList;
          };
        }
      }

      if (type.IsArray)
      {
        Type innerElementType = type.GetElementType();
        // A null node gives a zero-length array. Otherwise the length comes from ChildCount and
        // each element is read by index.
        return delegate (object obj, JSONNode settings)
        {
          if (settings == null)
          {
            return Array.CreateInstance(innerElementType, 0);
          }
          Array result = Array.CreateInstance(innerElementType, settings.ChildCount);
          Func<object, JSONNode, object> deleg = StoredLoadFields.GetOrAdd(innerElementType, LoadFieldsDelegateGetter);

          for(int i = 0; i < result.Length; i++)
          {
            result.SetValue(deleg(null, settings[i]), i);
          }
          return result;
        };
      }

      // With [HintAutoObject], every instance field is used except those marked
      // [HintManualVariable]. Without it, only fields marked [HintAutoVariable] are used.
      bool auto = Attribute.GetCustomAttribute(type, typeof(HintAutoObject)) != null;

      List<Func<object, JSONNode, object>> resultDelegate = new List<Func<object, JSONNode, object>>();
      // A new instance is created only when none was passed in. Loading into an existing object
      // therefore keeps the values of fields whose keys are absent, unless [Optional] supplies a
      // default.
      resultDelegate.Add((object obj, JSONNode settings) => obj ?? Activator.CreateInstance(type));

      FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);


      for (int i = 0; i < fields.Length; i++)
      {
        FieldInfo field = fields[i];

        //skip autopopulated fields
        if(Attribute.GetCustomAttribute(field, typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)) != null)
        {
          continue;
        }

        //skip manual fields if the object is set to auto
        if (auto && Attribute.GetCustomAttribute(field, typeof(HintManualVariable)) != null)
        {
          continue;
        }

        //skip auto fields if the object is set to manual
        if (!auto && Attribute.GetCustomAttribute(field, typeof(HintAutoVariable)) == null)
        {
          continue;
        }

        Type fieldType = field.FieldType;

        UseKey useKey = Attribute.GetCustomAttribute(field, typeof(UseKey)) as UseKey;
        // For example, [UseKey("hp")] on a field named health makes it read from "hp".
        string fieldName = useKey?.KeyName ?? field.Name;

        Optional hasOptional = Attribute.GetCustomAttribute(field, typeof(Optional)) as Optional;
        // The default's type must match the field type exactly. A mismatch only logs a warning,
        // and the default is still assigned later.
        if (hasOptional != null && fieldType != hasOptional.DefaultValue.GetType())
        {
          Log.WriteWarning(string.Format("Field {0} for type {1} has optional type {2} but field type {3}!", field, type, hasOptional.DefaultValue.GetType(), fieldType));
        }


        // The field delegate is looked up from the cache on each call, not while building.
        // Building it here for a type that has a field of its own type would recurse without end.
        // The current field value is passed in, so nested objects are filled in place.
        resultDelegate.Add(delegate (object obj, JSONNode settings)
        {
          if (settings != null && settings.HasChild(fieldName))
          {
            field.SetValue(obj, StoredLoadFields.GetOrAdd(fieldType, LoadFieldsDelegateGetter)(field.GetValue(obj), settings[fieldName]));
          }
          else if (hasOptional != null)
          {
            field.SetValue(obj, hasOptional.DefaultValue);
          }
          return obj;
        });
      }

      // Add post parse method (if any)
      PostParseMethod postparse = Attribute.GetCustomAttribute(type, typeof(PostParseMethod)) as PostParseMethod;
      // The post-parse method runs as the last step, after every field, and its return value
      // replaces obj.
      if(postparse?.MethodName != null)
      {
        try
        {
          resultDelegate.Add((Func<object, JSONNode, object>)(type.GetMethod(postparse.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.CreateDelegate(typeof(Func<object, JSONNode, object>))));
        }
        catch(Exception exception)
        {
          Log.WriteException(string.Format("Type {0} has PostParseMethod {1} but could not find the method or is not like {2}", type, postparse.MethodName, typeof(Func<object, JSONNode, object>)), exception);
        }
      }

      // Passes obj through each step in turn: creation, then the fields in GetFields order, then
      // post-parse. For a struct, the boxed copy is what every step modifies and what is returned.
      return delegate (object obj, JSONNode settings)
      {
        for(int i = 0; i < resultDelegate.Count; i++)
        {
          obj = resultDelegate[i](obj, settings);
        }
        return obj;
      };
    }

    /// <summary>
    /// Holds one save delegate per Type, built lazily just like the load cache.
    /// </summary>
    static ConcurrentDictionary<Type, Func<object, JSONNode>> StoredSaveFields = new ConcurrentDictionary<Type, Func<object, JSONNode>>(1, 10);

    /// <summary>
    /// Uses the static type T, so a derived instance passed as its base type saves only the base
    /// type's selected fields. SaveFields(object) uses the runtime type instead.
    /// </summary>
    public static JSONNode SaveField<T>(T item)
    {
      return SaveFields(typeof(T), item);
    }

    public static JSONNode SaveFields(object item)
    {
      // A null item gives an empty object node, without looking up any delegate.
      if (item == null)
        return new JSONNode(NodeType.Object);
      return SaveFields(item.GetType(), item);
    }

    public static JSONNode SaveFields(Type type, object item)
    {
      return StoredSaveFields.GetOrAdd(type, SaveFieldsDelegateGetter)(item);
    }

    private static Func<object, JSONNode> SaveFieldsDelegateGetter(Type type)
    {
      if (IsSimple(type))
      {
        return delegate (object obj)
        {
          // A null value gives a null node, which makes the enclosing field step leave the key
          // out.
          return (obj == null) ? null : new JSONNode(obj);
        };
      }

      // Unlike the parse path, a missing or mismatched method is only logged and the type falls
      // through to the default handling below.
      if (((ManualSerializeMethod)Attribute.GetCustomAttribute(type, typeof(ManualSerializeMethod))) is ManualSerializeMethod attribute)
      {
        try
        {
          return (Func<object, JSONNode>)(type.GetMethod(attribute.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.CreateDelegate(typeof(Func<object, JSONNode>)));
        }
        catch (Exception exception)
        {
          Log.WriteException(string.Format("Type {0} has ManualSerializeMethod {1} but could not find the method or is not like {2}", type, attribute.MethodName, typeof(Func<object, JSONNode>)), exception);
        }
      }

      if (type.IsGenericType)
      {
        Type[] genericArguments = type.GetGenericArguments();
        // Writes an array of {"key":…,"val":…} objects. A null or empty dictionary returns null,
        // so the key is omitted, and on load an absent key leaves the field unchanged.
        if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
          return delegate (object obj)
          {
            Func<object, JSONNode> keyDeleg = StoredSaveFields.GetOrAdd(genericArguments[0], SaveFieldsDelegateGetter);
            Func<object, JSONNode> valDeleg = StoredSaveFields.GetOrAdd(genericArguments[1], SaveFieldsDelegateGetter);

            IDictionary dict = obj as IDictionary;
            if(dict == null || dict.Count == 0)
            {
              return null;
            }
            JSONNode result = new JSONNode(NodeType.Array);
            // The array is pre-sized because the final count is already known.
            result.SetArrayCapacity(dict.Count);
            foreach(DictionaryEntry entry in dict)
            {
              JSONNode entryNode = new JSONNode(NodeType.Object);
              entryNode["key"] = keyDeleg.Invoke(entry.Key);
              entryNode["val"] = valDeleg.Invoke(entry.Value);
              result.AddToArray(entryNode);
            }
            return result;
          };
        }
        if (type.GetGenericTypeDefinition() == typeof(List<>))
        {
          return delegate (object obj)
          {
            Func<object, JSONNode> valDeleg = StoredSaveFields.GetOrAdd(genericArguments[0], SaveFieldsDelegateGetter);
            IList list = obj as IList;
            if(list == null || list.Count == 0)
            {
              return null;
            }
            JSONNode result = new JSONNode(NodeType.Array);
            result.SetArrayCapacity(list.Count);
            for(int i = 0; i < list.Count; i++)
            {
              result.AddToArray(valDeleg.Invoke(list[i]));
            }
            return result;
          };
        }
      }

      if (type.IsArray)
      {
        Type innerElementType = type.GetElementType();
        // A null or zero-length array returns null, the same as an empty list or dictionary.
        return delegate (object obj)
        {
          Array asArr = obj as Array;
          if (asArr == null || asArr.Length == 0)
            return null;
          JSONNode result = new JSONNode(NodeType.Array);
          result.SetArrayCapacity(asArr.Length);

          Func<object, JSONNode> deleg = StoredSaveFields.GetOrAdd(innerElementType, SaveFieldsDelegateGetter);

          for (int i = 0; i < asArr.Length; i++)
          {
            result.AddToArray(deleg(asArr.GetValue(i)));
          }

          return result;
        };
      }

      // Uses the same field selection rules as loading. [Optional] is not consulted when saving.
      bool auto = Attribute.GetCustomAttribute(type, typeof(HintAutoObject)) != null;

      System.Collections.Generic.List<Action<object, JSONNode>> delegates = new System.Collections.Generic.List<Action<object, JSONNode>>();

      FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

      for (int i = 0; i < fields.Length; i++)
      {
        FieldInfo field = fields[i];

        //skip manual fields if the object is set to auto
        if (auto && Attribute.GetCustomAttribute(field, typeof(HintManualVariable)) != null)
        {
          continue;
        }

        //skip auto fields if the object is set to manual
        if (!auto && Attribute.GetCustomAttribute(field, typeof(HintAutoVariable)) == null)
        {
          continue;
        }

        UseKey key = Attribute.GetCustomAttribute(field, typeof(UseKey)) as UseKey;
        string name = key?.KeyName ?? field.Name;
        Type fieldType = field.FieldType;

        // A key is written only when the child node is non-null and its BareObject is non-null.
        // Null values and empty collections therefore leave no key.
        delegates.Add(delegate (object obj, JSONNode node)
        {
          // A null obj makes every field save as null.
          object val = obj == null ? null : field.GetValue(obj);
          JSONNode jsonnode = StoredSaveFields.GetOrAdd(fieldType, SaveFieldsDelegateGetter)(val);
          if (jsonnode != null)
          {
            if (jsonnode.BareObject != null)
              node[name] = jsonnode;
          }
        });
      }

      // Each call builds a new object node and lets every field step add its key to it.
      return delegate (object obj)
      {
        JSONNode node = new JSONNode(NodeType.Object);
        for (int i = 0; i < delegates.Count; i++)
        {
          delegates[i](obj, node);
        }
        return node;
      };
    }

    #endregion

    #region JSON External Attributes

    /// <summary>
    /// Switches the type to opt-out field selection, on both the load and save paths.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class HintAutoObject : Attribute
    {

    }

    /// <summary>
    /// Opts a field in when its type lacks [HintAutoObject].
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HintAutoVariable : Attribute
    {

    }

    /// <summary>
    /// Opts a field out when its type has [HintAutoObject].
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HintManualVariable : Attribute
    {

    }

    /// <summary>
    /// Renames the JSON key used for the field, on both load and save.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UseKey : Attribute
    {
      public string KeyName { get; }

      public UseKey(string keyName)
      {
        KeyName = keyName;
      }
    }

    /// <summary>
    /// Used only on load: DefaultValue is assigned when the key is absent from the node.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class Optional : Attribute
    {
      public object DefaultValue { get; }

      public Optional(object defaultValue)
      {
        DefaultValue = defaultValue;
      }
    }

    /// <summary>
    /// Used for custom parsing.
    /// 
    /// Expects a static method with a signature like:
    /// 
    /// static object Parse(object obj, JSONNode node)
    /// 
    /// And in the class/struct you wish to tag this to:
    /// 
    /// [ManualParseMethod("Parse")]
    /// 
    /// The value returned by this method is used as the parsed value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ManualParseMethod : Attribute
    {
      /// <summary>
      /// A type with this attribute skips the field pipeline entirely, including any
      /// [PostParseMethod]. Simple types never reach this check.
      /// </summary>
      public string MethodName { get; }

      public ManualParseMethod(string methodName)
      {
        MethodName = methodName;
      }
    }

    /// <summary>
    /// Just like <see cref="ManualParseMethod"/>, this allows for custom serializing on a class by setting 
    /// this to a static function, accepting the class/struct as a parameter, and returning a <see cref="JSONNode"/> as the 
    /// serializing result.
    /// 
    /// Return null to allow for otherwise null values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ManualSerializeMethod : Attribute
    {
      /// <summary>
      /// Checked only after IsSimple. If the named method cannot be bound, the type is saved the
      /// usual way.
      /// </summary>
      public string MethodName { get; }

      public ManualSerializeMethod(string methodName)
      {
        MethodName = methodName;
      }
    }

    /// <summary>      
    /// Submit an additional class marker that allows for post-processing on the object
    /// after its fields have been parsed automatically.
    /// 
    /// It expects a static method with a signature like:
    /// 
    /// static object PostParse(object obj, JSONNode node)
    /// 
    /// The returned object replaces the parsed one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class PostParseMethod : Attribute
    {
      /// <summary>
      /// Runs only for types handled by the field pipeline. Simple, collection, array and
      /// manual-parse types never call it.
      /// </summary>
      public string MethodName { get; }

      public PostParseMethod(string methodName)
      {
        MethodName = methodName;
      }
    }
    #endregion
  }
}
