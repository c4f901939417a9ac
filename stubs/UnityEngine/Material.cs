// Stand-in for Unity's Material, MaterialPropertyBlock and Shader: a material names its shader; a
// property block holds the float values set on it; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Shader shader { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public void Clear() => _floats.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other._floats)
            {
                _floats[pair.Key] = pair.Value;
            }
        }

        public void SetFloat(string name, float value) => _floats[name] = value;

        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;
    }

    public class Shader : Object
    {
    }
}
