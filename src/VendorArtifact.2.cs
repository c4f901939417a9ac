using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GalvoLia
{
    // Registers itself in VendorArtifact.Shops while enabled.
    internal sealed class VendorShopMarker : MonoBehaviour
    {
        public bool configured;
        public int age;

        /// <summary>
        /// The Contains check keeps one entry per marker across repeated enables.
        /// </summary>
        void OnEnable() { if (!VendorArtifact.Shops.Contains(this)) VendorArtifact.Shops.Add(this); }
        void OnDisable() { VendorArtifact.Shops.Remove(this); }
    }

    internal sealed class VendorPriceTag : MonoBehaviour
    {
        public string Text;
    }

    // A black plate with TMP text, pinned above the top-left of the tooltip header.
    internal sealed class VendorPriceAnchor : MonoBehaviour
    {
        RectTransform _plate;
        TMPro.TextMeshProUGUI _label;
        TooltipController _tip;

        public void Show(TooltipController tip, string text)
        {
            _tip = tip;
            Ensure();
            _label.text = text;
            _plate.gameObject.SetActive(true);
            Place();
        }

        public void Hide() { if (_plate) _plate.gameObject.SetActive(false); }

        /// <summary>
        /// Re-placed every frame because the tooltip moves after Show.
        /// </summary>
        void LateUpdate() { if (_plate && _plate.gameObject.activeSelf) Place(); }

        void Ensure()
        {
            if (_plate) return;
            var go = new GameObject("VendorPrice", typeof(RectTransform), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            go.transform.SetParent(transform, false);
            _plate = (RectTransform)go.transform;
            var plate = go.GetComponent<Image>();
            plate.color = Color.black;
            plate.raycastTarget = false;
            var layout = go.GetComponent<HorizontalLayoutGroup>();
            // With the size fitter, the plate is the text's preferred size plus 16 wide and 6
            // tall.
            layout.padding = new RectOffset(8, 8, 2, 4);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            var fit = go.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            _label = textGo.AddComponent<TMPro.TextMeshProUGUI>();
            _label.raycastTarget = false;
            _label.fontSize = 28f;
            _label.color = new Color(0.96f, 0.82f, 0.31f);
            _label.alignment = TMPro.TextAlignmentOptions.BottomLeft;
            _label.enableWordWrapping = false;
            if (_tip && _tip.titleLabel && _tip.titleLabel.font) _label.font = _tip.titleLabel.font;
        }

        void Place()
        {
            if (!_tip || !_tip.titleLabel || !_plate) return;
            // Anchor to the header's highlight image, falling back to the title label.
            RectTransform headerRt = _tip.colorHighlightImage ? _tip.colorHighlightImage.rectTransform : _tip.titleLabel.rectTransform;
            // Ensure parents the plate to this object, so it is moved under the tooltip here. Its
            // position is set in world space afterwards, so it lands correctly either way.
            if (_plate.parent != _tip.transform) _plate.SetParent(_tip.transform, false);
            // Corners come back in world space, so offsets follow the tooltip's scale.
            var c = new Vector3[4];
            headerRt.GetWorldCorners(c);
            // The floor keeps the offsets from collapsing to zero or flipping when the scale is
            // zero or negative.
            float scale = Mathf.Max(0.01f, _tip.transform.lossyScale.y);
            // With a bottom-left pivot, the plate grows up and right from the header corner.
            _plate.pivot = new Vector2(0f, 0f);
            // Top-left corner of the header: 8px to the right, 2px above.
            _plate.position = c[1] + new Vector3(8f * scale, 2f * scale, 0f);
            // Later siblings draw on top in Unity UI, so this keeps the plate above the tooltip's
            // other children.
            _plate.SetAsLastSibling();
        }
    }
}
