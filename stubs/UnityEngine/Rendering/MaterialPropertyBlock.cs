// Stand-in for Unity's UnityEngine.MaterialPropertyBlock: keeps per-draw property values.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        /// <summary>
        /// Each array call keeps a full copy; Unity caps the length at the first call's size.
        /// </summary>
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = values.Clone();
        public void SetFloatArray(int nameID, float[] values) => this.values[nameID] = values.Clone();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }
}
