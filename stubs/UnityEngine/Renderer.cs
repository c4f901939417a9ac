// Stand-in for Unity's renderers: they hold their materials, property block and switches; nothing
// is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _sharedMaterials = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        /// <summary>A copy of the array is handed out and kept, as Unity does.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set => _sharedMaterials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>Keeps a copy of the block's values.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null)
            {
                dest.CopyFrom(_block);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
    }
}
