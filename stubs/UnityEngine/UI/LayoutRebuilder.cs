// Stand-in for Unity UI's layout pass, the simple version: content size fitters take their
// preferred size (bottom up), then vertical/horizontal layout groups stack their children along
// their axis and grids fill rows from the top left, with padding, spacing, child alignment and
// flexible space (top down). A child's preferred size comes from its LayoutElement, its own layout
// group, a text estimate or a sprite; children with ignoreLayout or inactive are left alone.
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (!layoutRoot)
            {
                return;
            }

            Fit(layoutRoot);
            Arrange(layoutRoot);
        }

        private static void Fit(RectTransform rt)
        {
            foreach (RectTransform child in rt.Children.OfType<RectTransform>().ToList())
            {
                if (child.gameObject.activeInHierarchy)
                {
                    Fit(child);
                }
            }

            ContentSizeFitter fitter = rt.GetComponent<ContentSizeFitter>();
            if (!fitter || !fitter.enabled)
            {
                return;
            }

            if (fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
            {
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fitter.horizontalFit == ContentSizeFitter.FitMode.MinSize ? MinSize(rt, 0) : PreferredSize(rt, 0));
            }

            if (fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
            {
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, fitter.verticalFit == ContentSizeFitter.FitMode.MinSize ? MinSize(rt, 1) : PreferredSize(rt, 1));
            }
        }

        private static void Arrange(RectTransform rt)
        {
            LayoutGroup group = Group(rt);
            if (group is HorizontalOrVerticalLayoutGroup line)
            {
                ArrangeLine(rt, line, line is VerticalLayoutGroup ? 1 : 0);
            }
            else if (group is GridLayoutGroup grid)
            {
                ArrangeGrid(rt, grid);
            }

            foreach (RectTransform child in rt.Children.OfType<RectTransform>().ToList())
            {
                if (child.gameObject.activeInHierarchy)
                {
                    Arrange(child);
                }
            }
        }

        private static LayoutGroup Group(RectTransform rt)
        {
            LayoutGroup group = rt.GetComponent<LayoutGroup>();
            return group && group.enabled ? group : null;
        }

        private static LayoutElement Element(RectTransform rt)
        {
            return rt.GetComponents<LayoutElement>().Where(e => e.enabled).OrderByDescending(e => e.layoutPriority).FirstOrDefault();
        }

        private static List<RectTransform> LayoutChildren(RectTransform rt)
        {
            return rt.Children.OfType<RectTransform>()
                .Where(c => c.gameObject.activeInHierarchy)
                .Where(c =>
                {
                    LayoutElement e = Element(c);
                    return !(e && e.ignoreLayout);
                })
                .ToList();
        }

        private static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        private static float Padding(LayoutGroup group, int axis) => axis == 0 ? group.padding.horizontal : group.padding.vertical;

        private static float MinSize(RectTransform rt, int axis)
        {
            LayoutElement e = Element(rt);
            float min = e ? (axis == 0 ? e.minWidth : e.minHeight) : -1f;
            if (min >= 0f)
            {
                return min;
            }

            LayoutGroup group = Group(rt);
            return group ? GroupSize(rt, group, axis, false) : 0f;
        }

        private static float PreferredSize(RectTransform rt, int axis)
        {
            LayoutElement e = Element(rt);
            float preferred = e ? (axis == 0 ? e.preferredWidth : e.preferredHeight) : -1f;
            if (preferred < 0f)
            {
                LayoutGroup group = Group(rt);
                TMP_Text text = rt.GetComponent<TMP_Text>();
                Image image = rt.GetComponent<Image>();
                if (group)
                {
                    preferred = GroupSize(rt, group, axis, true);
                }
                else if (text && text.enabled)
                {
                    preferred = axis == 0 ? text.preferredWidth : text.preferredHeight;
                }
                else if (image && image.enabled && image.sprite)
                {
                    preferred = Get(image.sprite.rect.size, axis);
                }
                else
                {
                    preferred = 0f;
                }
            }

            return Mathf.Max(MinSize(rt, axis), preferred);
        }

        private static float FlexibleSize(RectTransform rt, int axis)
        {
            LayoutElement e = Element(rt);
            float flexible = e ? (axis == 0 ? e.flexibleWidth : e.flexibleHeight) : -1f;
            return Mathf.Max(0f, flexible);
        }

        private static bool Controls(HorizontalOrVerticalLayoutGroup line, int axis) => axis == 0 ? line.childControlWidth : line.childControlHeight;

        private static bool Expands(HorizontalOrVerticalLayoutGroup line, int axis) => axis == 0 ? line.childForceExpandWidth : line.childForceExpandHeight;

        private static float ChildSize(HorizontalOrVerticalLayoutGroup line, RectTransform child, int axis, bool preferred)
        {
            if (!Controls(line, axis))
            {
                return Get(child.rect.size, axis);
            }

            return preferred ? PreferredSize(child, axis) : MinSize(child, axis);
        }

        private static float ChildFlexible(HorizontalOrVerticalLayoutGroup line, RectTransform child, int axis)
        {
            float flexible = Controls(line, axis) ? FlexibleSize(child, axis) : 0f;
            return Expands(line, axis) ? Mathf.Max(flexible, 1f) : flexible;
        }

        private static int GridColumns(RectTransform rt, GridLayoutGroup grid, int count)
        {
            switch (grid.constraint)
            {
                case GridLayoutGroup.Constraint.FixedColumnCount:
                    return Mathf.Max(1, grid.constraintCount);
                case GridLayoutGroup.Constraint.FixedRowCount:
                    return Mathf.Max(1, Mathf.CeilToInt(count / (float)Mathf.Max(1, grid.constraintCount)));
                default:
                    float inner = rt.rect.width - grid.padding.horizontal + grid.spacing.x;
                    float step = grid.cellSize.x + grid.spacing.x;
                    return Mathf.Max(1, step > 0f ? Mathf.FloorToInt(inner / step) : 1);
            }
        }

        private static float GroupSize(RectTransform rt, LayoutGroup group, int axis, bool preferred)
        {
            List<RectTransform> children = LayoutChildren(rt);
            if (group is GridLayoutGroup grid)
            {
                int columns = GridColumns(rt, grid, children.Count);
                int rows = Mathf.Max(1, Mathf.CeilToInt(children.Count / (float)columns));
                int cells = axis == 0 ? columns : rows;
                return Padding(grid, axis) + cells * Get(grid.cellSize, axis) + Mathf.Max(0, cells - 1) * Get(grid.spacing, axis);
            }

            var line = (HorizontalOrVerticalLayoutGroup)group;
            int along = line is VerticalLayoutGroup ? 1 : 0;
            var sizes = children.Select(c => ChildSize(line, c, axis, preferred)).ToList();
            if (sizes.Count == 0)
            {
                return Padding(line, axis);
            }

            return axis == along
                ? Padding(line, axis) + sizes.Sum() + line.spacing * (sizes.Count - 1)
                : Padding(line, axis) + sizes.Max();
        }

        /// <summary>0 for left/upper, 0.5 for centre/middle, 1 for right/lower.</summary>
        private static float AlignFraction(TextAnchor anchor, int axis)
        {
            int i = (int)anchor;
            return axis == 0 ? i % 3 * 0.5f : i / 3 * 0.5f;
        }

        /// <summary>Places the child with its top-left anchors at pos (from the start edge) with that size.</summary>
        private static void SetChild(RectTransform child, int axis, float pos, float size)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            Vector2 sizeDelta = child.sizeDelta;
            Vector2 anchored = child.anchoredPosition;
            if (axis == 0)
            {
                child.sizeDelta = new Vector2(size, sizeDelta.y);
                child.anchoredPosition = new Vector2(pos + size * child.pivot.x, anchored.y);
            }
            else
            {
                child.sizeDelta = new Vector2(sizeDelta.x, size);
                child.anchoredPosition = new Vector2(anchored.x, -pos - size * (1f - child.pivot.y));
            }
        }

        private static void ArrangeLine(RectTransform rt, HorizontalOrVerticalLayoutGroup line, int along)
        {
            List<RectTransform> children = LayoutChildren(rt);
            if (children.Count == 0)
            {
                return;
            }

            int cross = 1 - along;
            Rect r = rt.rect;
            float innerAlong = Get(r.size, along) - Padding(line, along);
            float innerCross = Get(r.size, cross) - Padding(line, cross);
            float startAlong = along == 0 ? line.padding.left : line.padding.top;
            float startCross = cross == 0 ? line.padding.left : line.padding.top;

            var mins = children.Select(c => ChildSize(line, c, along, false)).ToList();
            var prefs = children.Select(c => ChildSize(line, c, along, true)).ToList();
            var flex = children.Select(c => ChildFlexible(line, c, along)).ToList();
            float spacingTotal = line.spacing * (children.Count - 1);
            float totalMin = mins.Sum() + spacingTotal;
            float totalPref = prefs.Sum() + spacingTotal;
            float flexTotal = flex.Sum();
            var sizes = new List<float>();
            for (int i = 0; i < children.Count; i++)
            {
                float size;
                if (!Controls(line, along))
                {
                    size = prefs[i];
                }
                else if (innerAlong >= totalPref)
                {
                    size = prefs[i] + (flexTotal > 0f ? (innerAlong - totalPref) * flex[i] / flexTotal : 0f);
                }
                else
                {
                    float t = totalPref > totalMin ? Mathf.Clamp01((innerAlong - totalMin) / (totalPref - totalMin)) : 0f;
                    size = Mathf.Lerp(mins[i], prefs[i], t);
                }

                sizes.Add(size);
            }

            float used = sizes.Sum() + spacingTotal;
            float pos = startAlong + Mathf.Max(0f, innerAlong - used) * AlignFraction(line.childAlignment, along);
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform child = children[i];
                SetChild(child, along, pos, sizes[i]);
                pos += sizes[i] + line.spacing;

                float crossSize;
                if (!Controls(line, cross))
                {
                    crossSize = Get(child.rect.size, cross);
                }
                else if (ChildFlexible(line, child, cross) > 0f)
                {
                    crossSize = Mathf.Max(innerCross, MinSize(child, cross));
                }
                else
                {
                    crossSize = Mathf.Max(MinSize(child, cross), Mathf.Min(PreferredSize(child, cross), innerCross));
                }

                SetChild(child, cross, startCross + (innerCross - crossSize) * AlignFraction(line.childAlignment, cross), crossSize);
            }
        }

        private static void ArrangeGrid(RectTransform rt, GridLayoutGroup grid)
        {
            List<RectTransform> children = LayoutChildren(rt);
            if (children.Count == 0)
            {
                return;
            }

            int columns = GridColumns(rt, grid, children.Count);
            int rows = Mathf.Max(1, Mathf.CeilToInt(children.Count / (float)columns));
            Rect r = rt.rect;
            float needWidth = columns * grid.cellSize.x + (columns - 1) * grid.spacing.x;
            float needHeight = rows * grid.cellSize.y + (rows - 1) * grid.spacing.y;
            float startX = grid.padding.left + (r.width - grid.padding.horizontal - needWidth) * AlignFraction(grid.childAlignment, 0);
            float startY = grid.padding.top + (r.height - grid.padding.vertical - needHeight) * AlignFraction(grid.childAlignment, 1);
            for (int i = 0; i < children.Count; i++)
            {
                int column = i % columns;
                int row = i / columns;
                SetChild(children[i], 0, startX + column * (grid.cellSize.x + grid.spacing.x), grid.cellSize.x);
                SetChild(children[i], 1, startY + row * (grid.cellSize.y + grid.spacing.y), grid.cellSize.y);
            }
        }
    }
}
