// Stand-in for the game's outline highlight on a character's model: which renderers it outlines,
// in which colour and how strongly, and whether it is on; it draws nothing.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Highlight : MonoBehaviour
    {
        public bool isOn;
        public HighlightColor highlightColor = HighlightColor.interactive;
        public Color CustomColor = Color.white;
        public float strength = 1f;
        public Renderer targetRenderer;

        private readonly List<Renderer> _targetRenderers = new List<Renderer>();

        public enum HighlightColor
        {
            interactive,
            teleporter,
            pickup,
            custom,
            unavailable,
        }

        public void SetTargetRendererList(List<Renderer> rendererList)
        {
            _targetRenderers.Clear();
            if (rendererList != null)
            {
                _targetRenderers.AddRange(rendererList);
            }

            targetRenderer = _targetRenderers.Count > 0 ? _targetRenderers[0] : null;
        }
    }
}
