/*
 * Builds and drives the Vendor's shop panel from code, using Unity UI layout groups. The panel
 * stacks a title, a search field, a status line, a scrolling list of offer rows and a Close
 * button, top to bottom. The static fields point at the one live panel: Show builds it, closing
 * any earlier one first, and Close destroys it and clears the fields. Typing in the search field
 * or buying an offer calls Refresh, which destroys every row and rebuilds the list from
 * VendorArtifact.CollectOffers. Labels and frames are made through GamblingArtifact.AddLabel and
 * CreateImage.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GalvoLia
{
    /// <summary>
    /// The Vendor's shop panel under the HUD: a search field, one row per offer from
    /// VendorArtifact.CollectOffers (icon, name, price) and a close button. Clicking a row buys it
    /// through VendorArtifact.Purchase, and each row's tooltip carries its price in a
    /// VendorPriceTag. Only one panel exists; SetStatus and Refresh do nothing while it is closed.
    /// </summary>
    internal static class VendorShopUi
    {
        /// <summary>
        /// Colours are RGBA in 0..1. The panel is near-black at 0.96 alpha, so whatever lies behind
        /// it shows through faintly. Rows and frames share RowColor, and the status line and prices
        /// share PriceColor.
        /// </summary>
        private static readonly Color PanelColor = new Color(0.07f, 0.08f, 0.1f, 0.96f);
        private static readonly Color RowColor = new Color(0.16f, 0.17f, 0.2f, 1f);
        private static readonly Color TextColor = new Color(0.85f, 0.87f, 0.9f, 1f);
        private static readonly Color PriceColor = new Color(0.96f, 0.82f, 0.31f, 1f);
        /// <summary>
        /// Reused list that each Refresh passes to CollectOffers instead of allocating a new one.
        /// 192 is only its starting capacity, so more offers simply grow it.
        /// </summary>
        private static readonly List<VendorArtifact.VendorOffer> Offers = new List<VendorArtifact.VendorOffer>(192);
        /// <summary>
        /// _root is the panel, and the next three fields point at objects inside it. Close nulls
        /// all four together. Unity's bool test on them also reads false once an object has been
        /// destroyed.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _rows;
        private static TMP_InputField _search;
        private static HGTextMeshProUGUI _status;

        public static void Show(Transform parent)
        {
            // Any earlier panel is torn down first, so only one exists.
            Close();

            // The object is created with a RectTransform so it can take part in UI layout.
            // SetParent with worldPositionStays false keeps the local values instead of preserving
            // a world position.
            _root = new GameObject("VendorShop", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            RectTransform rootRect = (RectTransform)_root.transform;
            // Anchors and pivot at (0.5, 0.5) pin the panel's centre to the parent's centre, so
            // sizeDelta below is its absolute size, 560x680.
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.sizeDelta = new Vector2(560f, 680f);
            _root.AddComponent<Image>().color = PanelColor;
            // The layout sets each child's width and height from its LayoutElement. Width is
            // force-expanded, so every child spans the inner width: 560 - 12 - 12 = 536. Height is
            // not forced, so only a child with flexibleHeight (the row list) takes the leftover
            // height.
            VerticalLayoutGroup layout = _root.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 10, 12);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            GamblingArtifact.AddLabel(_root.transform, "Vending Machine", 22f, TextColor, 30f);
            _search = AddSearchField(_root.transform);
            // The status line starts empty and is filled by SetStatus after a purchase.
            _status = GamblingArtifact.AddLabel(_root.transform, "", 14f, PriceColor, 20f);
            _rows = AddRowList(_root.transform);
            // The Close button reports to VendorArtifact.NotifyPanelClosed rather than calling
            // Close itself.
            AddButton(_root.transform, "Close", VendorArtifact.NotifyPanelClosed);
            // Refresh must run last, after _rows and _search exist. Otherwise it returns early and
            // the panel opens with no rows.
            Refresh();
        }

        public static void Close()
        {
            if (_root)
            {
                // Destroy takes effect at the end of the frame. The fields are nulled at once
                // anyway, so every call made after this one sees no panel immediately.
                Object.Destroy(_root);
            }

            _root = null;
            _rows = null;
            _search = null;
            _status = null;
        }

        public static void SetStatus(string text)
        {
            if (_status)
            {
                _status.text = text ?? "";
            }
        }

        /// <summary>
        /// Rebuilds the rows from the current offers and search text, so prices follow the
        /// buyer's stacks after every purchase.
        /// </summary>
        public static void Refresh()
        {
            if (!_rows)
            {
                return;
            }

            // Destroy is deferred, so the children are still present while this loop walks them.
            // For the rest of this frame, the old rows sit under _rows alongside the new ones.
            foreach (Transform row in _rows)
            {
                Object.Destroy(row.gameObject);
            }

            // If there is no search field, an empty filter text is passed.
            VendorArtifact.CollectOffers(Offers, _search ? _search.text : "");
            for (int i = 0; i < Offers.Count; i++)
            {
                AddRow(Offers[i]);
            }
        }

        private static void Buy(PickupIndex pickup)
        {
            // Purchase returns a status text. Below, that text is shown only when this instance is
            // the server.
            string status = VendorArtifact.Purchase(pickup);
            // A client only sends the request; the host's answer (OnResultMessage) sets its status.
            if (NetworkServer.active)
            {
                SetStatus(status);
            }

            // Rows are rebuilt after every purchase attempt, on host and client alike, so prices
            // and names are read again from CollectOffers.
            Refresh();
        }

        private static void AddRow(VendorArtifact.VendorOffer offer)
        {
            // Rows are children of _rows, so the list's vertical layout stacks them and stretches
            // each to the full list width.
            GameObject row = new GameObject("Offer", typeof(RectTransform));
            row.transform.SetParent(_rows, false);
            Image background = row.AddComponent<Image>();
            background.color = RowColor;
            // Children run left to right and are centred vertically. Widths are not
            // force-expanded, so only the name label, which has flexibleWidth 1, takes the spare
            // width and pushes the price to the right edge.
            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(6, 10, 4, 4);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            LayoutElement element = row.AddComponent<LayoutElement>();
            // Each row is a fixed 40 pixels. With the list's 3-pixel spacing, n rows make the
            // content n*40 + (n-1)*3 tall; for example, 10 rows give 427 pixels.
            element.minHeight = 40f;
            element.preferredHeight = 40f;

            AddIcon(row.transform, offer);
            HGTextMeshProUGUI name = GamblingArtifact.AddLabel(row.transform, offer.Name, 16f, offer.Tier, 0f);
            name.alignment = TextAlignmentOptions.Left;
            name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            GamblingArtifact.AddLabel(row.transform, offer.Price, 16f, PriceColor, 0f).alignment = TextAlignmentOptions.Right;

            // The pickup is copied, so each listener buys its own row's offer.
            PickupIndex pickup = offer.Pickup;
            // The row's own background Image is the button's target graphic, so the whole row
            // tints on hover and press.
            Button button = row.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(() => Buy(pickup));

            TooltipProvider tooltip = row.AddComponent<TooltipProvider>();
            tooltip.overrideTitleText = offer.Name;
            tooltip.titleColor = offer.Tier;
            tooltip.overrideBodyText = offer.Description;
            // The price travels on the row in a VendorPriceTag, separate from the tooltip's title
            // and body texts.
            row.AddComponent<VendorPriceTag>().Text = offer.Price;
        }

        /// <summary>
        /// The pickup's sprite is preferred, then its texture, then the sprite behind its asset
        /// reference.
        /// </summary>
        private static void AddIcon(Transform parent, VendorArtifact.VendorOffer offer)
        {
            // The icon is a fixed 32 pixels wide. Its 32-pixel preferred height exactly fills the
            // row's inner height: 40 - 4 - 4 = 32.
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform));
            iconObject.transform.SetParent(parent, false);
            LayoutElement element = iconObject.AddComponent<LayoutElement>();
            element.minWidth = 32f;
            element.preferredWidth = 32f;
            element.preferredHeight = 32f;
            // A texture with no sprite is drawn through RawImage, which shows a texture directly.
            // Every other case falls through to an Image.
            if (!offer.IconSprite && offer.Icon)
            {
                iconObject.AddComponent<RawImage>().texture = offer.Icon;
                return;
            }

            // If no sprite is found at all, the Image keeps a null sprite, which Unity draws as a
            // plain white square.
            Image icon = iconObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.sprite = offer.IconSprite;
            if (!icon.sprite && offer.IconReference != null)
            {
                // WaitForCompletion blocks until the Addressables load finishes, so the sprite is
                // in place before AddIcon returns, at the cost of a stall while it loads.
                icon.sprite = offer.IconReference.LoadAssetAsync().WaitForCompletion();
            }
        }

        private static TMP_InputField AddSearchField(Transform parent)
        {
            // The frame Image's object also carries the input field. The field's label is its text
            // component, inset 8 pixels on the left and right.
            Image frame = GamblingArtifact.CreateImage(parent, RowColor);
            LayoutElement element = frame.gameObject.AddComponent<LayoutElement>();
            element.minHeight = 34f;
            element.preferredHeight = 34f;
            HGTextMeshProUGUI text = GamblingArtifact.AddLabel(frame.transform, "", 16f, TextColor, 0f);
            text.alignment = TextAlignmentOptions.Left;
            Stretch(text.rectTransform, 8f);

            TMP_InputField field = frame.gameObject.AddComponent<TMP_InputField>();
            field.textComponent = text;
            // Every change to the text, including each keystroke, calls Refresh and rebuilds the
            // whole list.
            field.onValueChanged.AddListener(_ => Refresh());
            return field;
        }

        /// <summary>
        /// A scroll view whose content lays out the rows top to bottom and grows with them.
        /// </summary>
        private static RectTransform AddRowList(Transform parent)
        {
            // RectMask2D clips rows that scroll past the viewport's edges. flexibleHeight 1 gives
            // the viewport all the height the panel has left over.
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(parent, false);
            viewport.AddComponent<LayoutElement>().flexibleHeight = 1f;

            GameObject content = new GameObject("Rows", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRect = (RectTransform)content.transform;
            // The content is anchored to the top edge, stretched across the width, and pivoted at
            // the top, so growth from the size fitter extends downward. A sizeDelta of zero means
            // full width and zero height until the fitter runs.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // The fitter sets the content's height to the layout's preferred height, the sum of
            // the row heights and spacing. That height gives the ScrollRect something to scroll.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Scrolling is vertical only. The ScrollRect moves contentRect inside the viewport.
            ScrollRect scroll = viewport.AddComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = contentRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            return contentRect;
        }

        private static void AddButton(Transform parent, string label, UnityEngine.Events.UnityAction action)
        {
            Image frame = GamblingArtifact.CreateImage(parent, RowColor);
            LayoutElement element = frame.gameObject.AddComponent<LayoutElement>();
            element.minHeight = 40f;
            element.preferredHeight = 40f;
            Button button = frame.gameObject.AddComponent<Button>();
            button.targetGraphic = frame;
            button.onClick.AddListener(action);
            // The label is stretched with no inset, so it covers the whole button frame.
            Stretch(GamblingArtifact.AddLabel(frame.transform, label, 18f, TextColor, 0f).rectTransform, 0f);
        }

        private static void Stretch(RectTransform rect, float inset)
        {
            // Anchors go to the parent's corners. The offsets then pull the left and right edges
            // in by inset; for example, inset 8 on a 536-wide frame leaves 520 pixels. Top and
            // bottom stay flush.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, 0f);
            rect.offsetMax = new Vector2(-inset, 0f);
        }
    }
}
