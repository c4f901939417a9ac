using UnityEngine;
using UnityEngine.UI;

namespace GalvoLia;

/// <summary>
/// Manual refresh for a ScrollRect: rebuilds the content layout immediately and, when pinned, resets the
/// view to the top once.
/// </summary>
internal sealed class WelneNorScroll : MonoBehaviour {
    public RectTransform Content;
    public ScrollRect Scroll;

    /// <summary>
    /// Set true to snap the content to the top on the next refresh. Cleared after that refresh.
    /// </summary>
    public bool PinToTop;

    public void Refresh() {
        if (!Content)
            return;
        // Rebuild first so the scroll position below is applied against the content's updated
        // size.
        LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
        if (!Scroll)
            return;
        if (PinToTop) {
            PinToTop = false;
            // In a ScrollRect, a vertical normalized position of 1 is the top.
            Scroll.verticalNormalizedPosition = 1f;
            Content.anchoredPosition = Vector2.zero;
        }
    }
}
