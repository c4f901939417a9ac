// Stand-in for Unity UI's CanvasScaler and GraphicRaycaster: the scaler's settings give the canvas
// its scale factor; the raycaster only marks the canvas as clickable.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2,
        }

        public ScaleMode uiScaleMode { get; set; }

        public float scaleFactor { get; set; } = 1f;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public ScreenMatchMode screenMatchMode { get; set; }

        public float matchWidthOrHeight { get; set; }

        /// <summary>The scale this scaler gives its canvas for the current Screen size.</summary>
        internal float ScaleFor(float screenWidth, float screenHeight)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                // ConstantPhysicalSize always gives 1 here; Unity derives that scale from the
                // screen's DPI.
                return uiScaleMode == ScaleMode.ConstantPixelSize ? scaleFactor : 1f;
            }

            if (referenceResolution.x <= 0f || referenceResolution.y <= 0f || screenWidth <= 0f || screenHeight <= 0f)
            {
                return 1f;
            }

            float w = screenWidth / referenceResolution.x;
            float h = screenHeight / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink:
                    return Mathf.Max(w, h);
                default:
                    float logW = Mathf.Log(w, 2f);
                    float logH = Mathf.Log(h, 2f);
                    return Mathf.Pow(2f, Mathf.Lerp(logW, logH, matchWidthOrHeight));
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
