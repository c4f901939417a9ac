// Stand-in for Unity's Canvas: a root screen-space canvas spans the Screen (its RectTransform is
// placed at the screen centre, sized to the screen over its scale factor), so UI world space is
// screen pixels; ForceUpdateCanvases and each frame refresh that.
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        private float _scaleFactor = 1f;

        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        /// <summary>From the CanvasScaler on this object when there is one; otherwise as set.</summary>
        public float scaleFactor
        {
            get
            {
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler ? scaler.ScaleFor(Screen.width, Screen.height) : _scaleFactor;
            }

            set => _scaleFactor = value;
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in FindObjectsOfType<Canvas>().Where(c => c.isRootCanvas))
            {
                canvas.Refresh();
            }
        }

        private void OnEnable() => PlaceOnScreen();

        private void LateUpdate()
        {
            if (isRootCanvas)
            {
                Refresh();
            }
        }

        private void Refresh() => PlaceOnScreen();

        internal void PlaceOnScreen()
        {
            if (!isRootCanvas || renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt))
            {
                return;
            }

            float scale = scaleFactor <= 0f ? 1f : scaleFactor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = new Vector3(scale, scale, scale);
            rt.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }
}
