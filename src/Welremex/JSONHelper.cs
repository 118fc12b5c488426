using System.ComponentModel;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Welremex
{
    /// <summary>
    /// Reads and writes JSON with Newtonsoft. A file that does not exist reads as null (or false),
    /// not as an error, since several of the files read are optional.
    /// </summary>
    public static class JSONHelper
    {
        public static readonly JsonSerializer DefaultSerializer = JsonSerializer.Create(new JsonSerializerSettings() { Formatting = Formatting.Indented, ContractResolver = new DefaultValueResolver() });

        /// <summary>
        /// Members marked [DefaultValue] are left out when they hold it and get it when the JSON
        /// leaves them out; other members keep their initial values.
        /// </summary>
        private class DefaultValueResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (member.IsDefined(typeof(DefaultValueAttribute), true))
                {
                    property.DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate;
                }
                return property;
            }
        }

        public static T Deserialize<T>(string path)
        {
            Deserialize(path, out T result);
            return result;
        }

        /// <summary>
        /// False when the file is missing or holds null.
        /// </summary>
        public static bool Deserialize<T>(string path, out T result)
        {
            if (!File.Exists(path))
            {
                result = default;
                return false;
            }
            using (JsonTextReader reader = new JsonTextReader(File.OpenText(path)))
            {
                result = DefaultSerializer.Deserialize<T>(reader);
            }
            return result != null;
        }

        public static T DeserializeFromString<T>(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                return DefaultSerializer.Deserialize<T>(reader);
            }
        }

        public static JToken DeserializeToToken(string path)
        {
            return Deserialize<JToken>(path);
        }

        public static bool DeserializeToToken(string path, out JToken token)
        {
            return Deserialize(path, out token);
        }

        /// <summary>
        /// Reads a token written by SerializeTokenToMemory: its compact text as a string.
        /// </summary>
        public static JToken DeserializeToToken(ByteReader reader)
        {
            return JToken.Parse(reader.ReadString());
        }

        public static void Serialize(string path, object obj)
        {
            using (StreamWriter writer = File.CreateText(path))
            {
                DefaultSerializer.Serialize(writer, obj);
            }
        }

        public static void SerializeToken(string path, JToken token)
        {
            Serialize(path, token);
        }

        public static void SerializeTokenToMemory(ByteBuilder builder, JToken token)
        {
            builder.Write(token.ToString(Formatting.None));
        }

        /// <summary>
        /// The child under key converted to T, or defaultValue when the child is missing or null.
        /// </summary>
        public static T GetAsOrDefault<T>(this JToken token, string key, T defaultValue)
        {
            JToken child = token[key];
            if (child == null || child.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            return child.ToObject<T>(DefaultSerializer);
        }
    }
}
