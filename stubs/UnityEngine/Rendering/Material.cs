// Stand-in for Unity's UnityEngine.Material: keeps its shader, properties and keywords, no GPU.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        Dictionary<int, object> properties = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            enableInstancing = source.enableInstancing;
            name = source.name;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => properties[id] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
}
