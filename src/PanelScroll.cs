/*
 * Turns the artifact vote popout into a vertically scrolling region that fits inside the panel. A
 * hook runs after the game builds a rule category popout. For the artifact category it wraps the
 * grid container in a new root holding a masked viewport, a scrollbar and a ScrollRect, or reuses
 * the root from an earlier build. It then stops parent size fitters, hides item icons outside the
 * grid, sizes the root down to the randomise button and trims the grid's column count. For any
 * other category it reverses the wrap, and static fields keep the on-screen root and the hidden
 * objects so the public tick can re-fit the root and later passes can show them again.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace GalvoLia
{
    /// <summary>
    /// Makes the artifact selection panel scrollable. The icon grid is moved into a
    /// clipped viewport with a scrollbar and fitted between the top of the panel and
    /// the randomise button. Stray item icons in the panel are hidden for the vote and
    /// come back when it closes.
    /// </summary>
    internal static class PanelScroll
    {
        /// <summary>
        /// Width of the scrollbar in UI units. FitColumns subtracts it plus 4 from the slot width,
        /// and the viewport's right inset of 18 is the same 14 plus 4, so the bar sits outside the
        /// masked area.
        /// </summary>
        private const float BarWidth = 14f;
        /// <summary>
        /// Compared with the category's displayToken to tell the artifact popout from every other
        /// rule category.
        /// </summary>
        private const string ArtifactHeader = "RULE_HEADER_ARTIFACTS";

        /// <summary>
        /// Objects switched off by HideStrayItems. ShowStrayItems switches back on the ones still
        /// alive and empties the list, so each entry is restored once.
        /// </summary>
        private static readonly List<GameObject> HiddenItems = new List<GameObject>();

        // the root built for the control that is on screen now, so the tick
        // below can re-fit it when the layout changes after it was built
        private static RectTransform ActiveIcons;

        /// <summary>
        /// Each call adds one more subscription to the popout setup, so it should be paired with a
        /// single Unhooks call.
        /// </summary>
        public static void Hooks()
        {
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplayPopout += OnArtifactPopout;
        }

        public static void Unhooks()
        {
            On.RoR2.UI.RuleCategoryController.SetupGridVoteDisplayPopout -= OnArtifactPopout;
        }

        /// <summary>
        /// Runs the game's setup first, then either wraps and fits the artifact grid or undoes an
        /// earlier wrap on the same controller.
        /// </summary>
        private static void OnArtifactPopout(On.RoR2.UI.RuleCategoryController.orig_SetupGridVoteDisplayPopout orig,
            RoR2.UI.RuleCategoryController self, RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            // The original build must run first, because every step below edits the rows and grid
            // it creates.
            orig.Invoke(self, categoryDef, availability, ruleBook);

            // Any other category, or a destroyed controller, unwraps whatever an earlier artifact
            // popout left on this controller.
            if (categoryDef == null || categoryDef.displayToken != ArtifactHeader || !self)
            {
                Unwrap(self);
                return;
            }

            RectTransform content = self.popoutPanelContentContainer;
            if (!content)
            {
                return;
            }

            // keep the previous scroller when the grid is rebuilt without the controller being recreated
            WelneNorScroll scroller = content.GetComponentInParent<WelneNorScroll>();
            // A scroller whose Content is some other object means this grid is not wrapped yet, so
            // a new root is built around it.
            if (!scroller || scroller.Content != content)
            {
                // the icons move out of the layout group and into a viewport of their own
                RectTransform holder = content.parent as RectTransform;
                if (!holder)
                {
                    return;
                }

                // Parent fitters are stopped before the new root is inserted so the panel does not
                // resize around the new child.
                HoldPanelSize(holder);
                scroller = AttachArtifactScroll(content, holder);
            }

            if (!scroller)
            {
                return;
            }

            RectTransform root = scroller.transform as RectTransform;
            RectTransform layoutHost = LayoutHost(root);
            if (!layoutHost)
            {
                return;
            }

            // Run again on the layout host found from the root, which can sit higher than the
            // grid's direct parent.
            HoldPanelSize(layoutHost);

            // Stored before fitting so TickArtifactIcons keeps adjusting this root on later calls.
            ActiveIcons = root;
            ClipNestedCanvases(content);
            // Stray items are hidden before the slot is measured, so the rebuild in
            // PlaceIconsInGap lays out the rows without them; the slot is sized before FitColumns
            // reads its width.
            HideStrayItems(layoutHost, content);
            PlaceIconsInGap(layoutHost, root);
            FitColumns(content, root);
            scroller.Refresh();
        }

        /// <summary>
        /// Fits the slot of the panel that is on screen again, in case the layout has
        /// changed since it was built.
        /// </summary>
        public static void TickArtifactIcons()
        {
            // A destroyed root compares false through Unity's object test, so the stale reference
            // is cleared and nothing else runs.
            RectTransform root = ActiveIcons;
            if (!root)
            {
                ActiveIcons = null;
                return;
            }

            RectTransform host = LayoutHost(root);
            if (host)
            {
                // StretchIconsDown returns early when the root is already placed by hand within 6
                // units of the target height, so repeated ticks cost little once fitted.
                StretchIconsDown(host, root);
            }
        }

        /// <summary>
        /// Shrinks the slot so that its bottom stays inside the layout host.
        /// </summary>
        private static void PullInside(RectTransform host, RectTransform root)
        {
            if (!host || !root || host.rect.height < 48f)
            {
                return;
            }

            float slotBottom = host.InverseTransformPoint(root.TransformPoint(new Vector3(0f, root.rect.yMin, 0f))).y;
            float allowedBottom = host.rect.yMin + 8f;
            if (slotBottom < allowedBottom)
            {
                LockSlot(root, Mathf.Max(64f, root.rect.height - (allowedBottom - slotBottom)));
                LayoutRebuilder.ForceRebuildLayoutImmediate(host);
            }
        }

        /// <summary>
        /// Reverses AttachArtifactScroll: moves the grid back into the host, drops its fitter and
        /// layout element, re-enables the host fitter, releases pinned rows, shows hidden items and
        /// destroys the spacer and root.
        /// </summary>
        private static void Unwrap(RuleCategoryController self)
        {
            RectTransform content = self ? self.popoutPanelContentContainer : null;
            WelneNorScroll scroller = content ? content.GetComponentInParent<WelneNorScroll>() : null;
            if (!content || !scroller)
            {
                return;
            }

            RectTransform root = scroller.transform as RectTransform;
            if (ActiveIcons == root)
            {
                ActiveIcons = null;
            }

            RectTransform host = root.parent as RectTransform;
            content.SetParent(host, false);
            // SetParent appends the grid at the end, so it is moved to the root's index to take
            // the same row of the vertical layout.
            content.SetSiblingIndex(root.GetSiblingIndex());
            content.anchorMin = Vector2.zero;
            content.anchorMax = Vector2.zero;
            content.pivot = new Vector2(0.5f, 1f);
            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
            if (fitter)
            {
                // Object.Destroy takes effect at the end of the frame, so these components still
                // exist for the rest of this call.
                UnityEngine.Object.Destroy(fitter);
            }
            LayoutElement element = content.GetComponent<LayoutElement>();
            if (element)
            {
                UnityEngine.Object.Destroy(element);
            }

            ContentSizeFitter hostFitter = host ? host.GetComponent<ContentSizeFitter>() : null;
            if (hostFitter)
            {
                hostFitter.enabled = true;
            }

            RestoreRows(host);
            ShowStrayItems();
            Transform spacer = host ? host.Find("WelneNorSpacer") : null;
            if (spacer)
            {
                UnityEngine.Object.Destroy(spacer.gameObject);
            }

            // Destroyed last, once the grid has been moved out, so the grid is not destroyed along
            // with it.
            UnityEngine.Object.Destroy(root.gameObject);
        }

        /// <summary>
        /// Fits the icon slot to the space between its place in the layout and the
        /// randomise button.
        /// </summary>
        private static void PlaceIconsInGap(RectTransform host, RectTransform root)
        {
            // the layout group sizes every row on its own, so release anything pinned by a previous build
            RestoreRows(host);
            // A layoutPriority of 20 or more marks an element pinned to a fixed height. The root
            // is reset to priority 1 with heights of -1, which means unset, so the layout can
            // measure it freely.
            LayoutElement slotElement = root.GetComponent<LayoutElement>();
            if (slotElement && slotElement.layoutPriority >= 20)
            {
                slotElement.layoutPriority = 1;
                slotElement.ignoreLayout = false;
                slotElement.minHeight = -1f;
                slotElement.preferredHeight = -1f;
                slotElement.flexibleHeight = -1f;
            }
            // The forced rebuild gives the root its layout position, which StretchIconsDown then
            // reads as the top of the slot.
            LayoutRebuilder.ForceRebuildLayoutImmediate(host);

            StretchIconsDown(host, root);
        }

        /// <summary>
        /// Takes the root out of the layout and sizes it by hand from its current top down to a
        /// bottom edge, with both measured in host space.
        /// </summary>
        private static void StretchIconsDown(RectTransform host, RectTransform root)
        {
            RectTransform randomButton = FindNamed(host, "RandomButton") as RectTransform;
            // Without a randomise button, or in a host under 200 units tall, the root is left
            // where the layout put it.
            if (!randomButton || host.rect.height < 200f)
            {
                return;
            }

            // our space goes down to the randomise button or the bottom
            // of the panel frame, whichever is highest on screen
            float slotTop = HostAxis(host, root, root.rect.yMax, true);
            float floor = host.rect.yMin + 96f;
            float diceTop = DiceTop(host, randomButton) + 8f;
            float bottom = floor;
            // The dice top is used only when it lies above the floor and at least 160 below the
            // slot top. With host yMin -300 the floor is -204; with slot top 250 and dice top
            // -100, -100 lies between -204 and 90, so bottom is -100 and height is 350.
            if (diceTop > floor && diceTop < slotTop - 160f)
            {
                bottom = diceTop;
            }

            float height = slotTop - bottom;
            // A gap under 120 units leaves the root as the layout placed it.
            if (height < 120f)
            {
                return;
            }

            LayoutElement existing = root.GetComponent<LayoutElement>();
            if (existing && existing.ignoreLayout && Mathf.Abs(root.rect.height - height) < 6f)
            {
                return;
            }

            // The anchored position below is taken in the root's parent, which can sit below the
            // host, so the corner is measured there.
            RectTransform parent = root.parent as RectTransform;
            float left = HostAxis(parent, root, root.rect.xMin, false);
            float top = HostAxis(parent, root, root.rect.yMax, true);
            // A width of 48 or less means the root has not been laid out yet, so the host width
            // less 32 is used instead.
            float width = root.rect.width > 48f ? root.rect.width : host.rect.width - 32f;

            // keep a slot for our space in the layout itself, then take it out and place it by hand
            KeepSlot(root);
            LayoutElement element = root.GetComponent<LayoutElement>() ?? root.gameObject.AddComponent<LayoutElement>();
            // ignoreLayout makes the vertical group leave the root's rect alone, so the anchors,
            // position and size set below are kept.
            element.ignoreLayout = true;
            element.layoutPriority = 1;

            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            // Anchor and pivot are now the parent's top-left corner, so this is an offset from that
            // corner. With left -250, parent xMin -290, top 200 and parent yMax 270, the offset is
            // (40, -70).
            root.anchoredPosition = new Vector2(left - parent.rect.xMin, top - parent.rect.yMax);
            // Width is held to at least 64, and height is the gap measured above.
            root.sizeDelta = new Vector2(Mathf.Max(64f, width), height);
        }

        /// <summary>
        /// Returns the nearest rect with a VerticalLayoutGroup among node and up to five ancestors,
        /// or else node's parent, or null when node is null.
        /// </summary>
        private static RectTransform LayoutHost(RectTransform node)
        {
            // the group that owns the panel rows can be a few parents up, so step up until one is found
            RectTransform current = node;
            for (int i = 0; i < 6 && current; i++)
            {
                if (current.GetComponent<VerticalLayoutGroup>())
                {
                    return current;
                }
                current = current.parent as RectTransform;
            }
            return node ? node.parent as RectTransform : null;
        }

        /// <summary>
        /// Holds the slot where the layout group believes the ignored root still is, so
        /// the rows below it are not re-measured while the root has been taken out and moved.
        /// </summary>
        private static void KeepSlot(RectTransform root)
        {
            // Only one spacer sits beside the root, where Unwrap finds it. An existing one keeps the
            // size it was made with.
            RectTransform spacer = root.parent.Find("WelneNorSpacer") as RectTransform;
            if (spacer)
            {
                return;
            }

            // The spacer copies the root's anchors, position and size, and takes the root's index,
            // which pushes the root one place down.
            GameObject spacerObj = new GameObject("WelneNorSpacer", typeof(RectTransform), typeof(LayoutElement));
            spacer = spacerObj.GetComponent<RectTransform>();
            spacer.SetParent(root.parent, false);
            spacer.SetSiblingIndex(root.GetSiblingIndex());
            spacer.anchorMin = root.anchorMin;
            spacer.anchorMax = root.anchorMax;
            spacer.pivot = root.pivot;
            spacer.anchoredPosition = root.anchoredPosition;
            spacer.sizeDelta = root.sizeDelta;

            LayoutElement element = spacer.GetComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.layoutPriority = 1;
            // The spacer holds the height the layout gave the root, at least 48, so the rows below
            // keep their places.
            element.minHeight = Mathf.Max(48f, root.rect.height);
            element.preferredHeight = element.minHeight;
            element.flexibleHeight = 0f;
        }

        /// <summary>
        /// The top of the dice frame next to the randomise button, measured from the
        /// geometry of the visible button-sized images around it.
        /// </summary>
        private static float DiceTop(RectTransform host, RectTransform button)
        {
            // Images are searched under the button's parent, or under the button itself when the
            // parent is not a RectTransform.
            RectTransform panel = button.parent as RectTransform ?? button;
            Image[] parts = panel.GetComponentsInChildren<Image>(true);
            Vector3[] corners = new Vector3[4];
            bool found = false;
            float frameCentre = float.MaxValue;
            float frameTop = 0f;
            for (int i = 0; i < parts.Length; i++)
            {
                Image part = parts[i];
                if (!part || !part.gameObject.activeInHierarchy || part.color.a < 0.05f)
                {
                    continue;
                }
                RectTransform rt = part.rectTransform;
                // Only images between 16 and 96 units on each side are taken as button-sized;
                // every other image is skipped.
                if (rt.rect.height < 16f || rt.rect.height > 96f || rt.rect.width < 16f || rt.rect.width > 96f)
                {
                    continue;
                }

                rt.GetWorldCorners(corners);
                float top = float.MinValue;
                float centre = 0f;
                for (int c = 0; c < 4; c++)
                {
                    // Corners are converted into host space so the result can be compared with the
                    // other host-space heights in StretchIconsDown.
                    float y = host.InverseTransformPoint(corners[c]).y;
                    top = Mathf.Max(top, y);
                    centre += y;
                }
                centre /= 4f;

                // the image whose centre sits lowest is taken as the frame
                if (!found || centre < frameCentre)
                {
                    found = true;
                    frameCentre = centre;
                    frameTop = top;
                }
            }

            if (found)
            {
                return frameTop;
            }

            // no frame found, so stop above the button instead
            button.GetWorldCorners(corners);
            float min = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                min = Mathf.Min(min, host.InverseTransformPoint(corners[i]).y);
            }
            return min + 72f;
        }

        /// <summary>
        /// Converts one coordinate from rect's local space into host space along a single axis,
        /// with the other axis set to zero before conversion.
        /// </summary>
        private static float HostAxis(RectTransform host, RectTransform rect, float local, bool vertical)
        {
            Vector3 world = rect.TransformPoint(vertical ? new Vector3(0f, local, 0f) : new Vector3(local, 0f, 0f));
            Vector3 inHost = host.InverseTransformPoint(world);
            return vertical ? inHost.y : inHost.x;
        }

        /// <summary>
        /// Hides the children of the additional info container and every item icon in the
        /// layout host outside the artifact grid. An icon is walked up until it is a direct
        /// child of the host or the container, so nothing under it is left floating on its own.
        /// </summary>
        private static void HideStrayItems(RectTransform host, RectTransform content)
        {
            // Objects hidden by an earlier pass are shown first, so the list only holds what this
            // pass hides.
            ShowStrayItems();

            Transform container = FindNamed(host, "AdditionalInfoContainer");
            if (container)
            {
                for (int i = 0; i < container.childCount; i++)
                {
                    GameObject child = container.GetChild(i).gameObject;
                    // Children the game had already switched off are left off the list, so closing
                    // the vote does not switch them on.
                    if (!child.activeSelf)
                    {
                        continue;
                    }
                    child.SetActive(false);
                    HiddenItems.Add(child);
                }
            }

            ItemIcon[] icons = host.GetComponentsInChildren<ItemIcon>(true);
            for (int i = 0; i < icons.Length; i++)
            {
                ItemIcon icon = icons[i];
                // Icons inside the artifact grid stay visible.
                if (!icon || (content && icon.transform.IsChildOf(content)))
                {
                    continue;
                }

                Transform top = icon.transform;
                while (top.parent && top.parent != host && top.parent != container)
                {
                    top = top.parent;
                }
                // Several icons can lead to the same top object; after the first hides it, it is
                // inactive and skipped, so it is listed once.
                if (!top.gameObject.activeSelf)
                {
                    continue;
                }

                top.gameObject.SetActive(false);
                HiddenItems.Add(top.gameObject);
            }
        }

        private static void ShowStrayItems()
        {
            // Walks the list in reverse, restoring in the opposite order of hiding and skipping
            // destroyed entries.
            for (int i = HiddenItems.Count - 1; i >= 0; i--)
            {
                if (HiddenItems[i])
                {
                    HiddenItems[i].SetActive(true);
                }
            }
            HiddenItems.Clear();
        }

        private static bool IsChrome(RectTransform row)
        {
            if (!row)
            {
                return false;
            }
            // the cancel row is caught by its name
            if (row.name.IndexOf("Cancel") >= 0)
            {
                return true;
            }
            LayoutElement element = row.GetComponent<LayoutElement>();
            if (element && element.ignoreLayout && element.layoutPriority < 20)
            {
                return true;
            }
            return row.anchorMin.x <= 0.01f && row.anchorMax.x >= 0.99f && row.anchorMin.y <= 0.01f && row.anchorMax.y >= 0.99f;
        }

        private static void RestoreChrome(RectTransform row)
        {
            if (!row || row.name.IndexOf("Cancel") < 0)
            {
                return;
            }
            LayoutElement element = row.GetComponent<LayoutElement>();
            if (element)
            {
                element.ignoreLayout = true;
                element.layoutPriority = 1;
                element.minWidth = -1f;
                element.preferredWidth = -1f;
                element.flexibleWidth = -1f;
                element.minHeight = -1f;
                element.preferredHeight = -1f;
                element.flexibleHeight = -1f;
            }
            if (row.sizeDelta.x > 48f || row.sizeDelta.y > 48f)
            {
                row.sizeDelta = new Vector2(32f, 32f);
            }
        }

        private static float TextHeight(RectTransform row)
        {
            float height = row.rect.height > 1f ? row.rect.height : 0f;

            TMP_Text text = row.GetComponentInChildren<TMP_Text>(true);
            if (text && text.preferredHeight > 8f)
            {
                height = Mathf.Max(height, text.preferredHeight + 16f);
            }

            // a title row without a measured size falls back on a fixed header height
            if (height < 1f && row.name.IndexOf("Title") >= 0)
            {
                return 72f;
            }
            return height;
        }

        private static void PinRow(RectTransform row, float height)
        {
            LayoutElement element = row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.layoutPriority = 20;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleHeight = 0f;
        }

        private static bool HasVisibleContent(RectTransform row)
        {
            Graphic[] graphics = row.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic && graphic.gameObject != row.gameObject && graphic.enabled && graphic.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Releases each direct child pinned at priority 20 or more back to priority 1, then sets a
        /// preferred height by row name: 48 for the randomise row, 100 for additional info, the
        /// cancel row left out of the layout, and unset for the rest.
        /// </summary>
        private static void RestoreRows(RectTransform host)
        {
            if (!host)
            {
                return;
            }

            VerticalLayoutGroup group = host.GetComponent<VerticalLayoutGroup>();
            if (group)
            {
                // Force expand lets unpinned rows share the spare height again.
                group.childForceExpandHeight = true;
            }

            for (int i = 0; i < host.childCount; i++)
            {
                RectTransform row = host.GetChild(i) as RectTransform;
                if (!row)
                {
                    continue;
                }

                LayoutElement element = row.GetComponent<LayoutElement>();
                if (!element || element.layoutPriority < 20)
                {
                    continue;
                }

                element.layoutPriority = 1;
                element.minHeight = -1f;
                element.flexibleHeight = -1f;

                if (row.name.IndexOf("Random") >= 0)
                {
                    element.ignoreLayout = false;
                    element.preferredHeight = 48f;
                }
                else if (row.name.IndexOf("AdditionalInfo") >= 0)
                {
                    element.ignoreLayout = false;
                    element.preferredHeight = 100f;
                }
                else if (row.name.IndexOf("Cancel") >= 0)
                {
                    element.ignoreLayout = true;
                    element.preferredHeight = -1f;
                    element.preferredWidth = -1f;
                    element.minWidth = -1f;
                    element.flexibleWidth = -1f;
                    // a width left on the rect survives even with the element ignored
                    if (row.sizeDelta.x > 48f)
                    {
                        row.sizeDelta = new Vector2(32f, 32f);
                    }
                }
                else
                {
                    element.ignoreLayout = false;
                    element.preferredHeight = -1f;
                }
            }
        }

        /// <summary>
        /// Switches off the content size fitters up to three levels above the host and gives
        /// the first fixed-anchor panel found a set size.
        /// </summary>
        private static void HoldPanelSize(RectTransform host)
        {
            // Walks the host and at most two of its parents.
            RectTransform current = host;
            for (int i = 0; i < 3 && current; i++)
            {
                ContentSizeFitter fitter = current.GetComponent<ContentSizeFitter>();
                // the grid itself keeps its fitter
                if (fitter && !current.GetComponent<GridLayoutGroup>())
                {
                    fitter.enabled = false;
                }

                // With equal min and max anchors the size comes from sizeDelta alone, so the first
                // such rect taller than 200 gets a fixed size and the walk stops.
                if (current.anchorMin == current.anchorMax && current.sizeDelta.y > 200f)
                {
                    current.sizeDelta = new Vector2(580f, 544.69f);
                    return;
                }

                current = current.parent as RectTransform;
            }
        }

        /// <summary>
        /// Builds a root holding a masked viewport and a scrollbar, moves the grid into the
        /// viewport and wires a vertical ScrollRect. It returns the root's WelneNorScroll with
        /// Content, Scroll and PinToTop set.
        /// </summary>
        private static WelneNorScroll AttachArtifactScroll(RectTransform content, RectTransform host)
        {
            // Read before reparenting, so the root takes the grid's place among the host's rows.
            int siblingIndex = content.GetSiblingIndex();

            GameObject rootObj = new GameObject("WelneNorScroll", typeof(RectTransform), typeof(WelneNorScroll));
            RectTransform root = rootObj.GetComponent<RectTransform>();
            root.SetParent(host, false);
            root.SetSiblingIndex(siblingIndex);
            root.anchorMin = content.anchorMin;
            root.anchorMax = content.anchorMax;
            root.pivot = content.pivot;
            root.anchoredPosition = content.anchoredPosition;
            root.localScale = Vector3.one;

            // Width falls back from the grid's width to the host's, then to 520 when both are 48
            // or less. The height of 200 is a start value that StretchIconsDown replaces.
            float width = content.rect.width > 48f ? content.rect.width : host.rect.width;
            if (width < 48f)
            {
                width = 520f;
            }
            root.sizeDelta = new Vector2(width, 200f);

            // the icons stay on one grid, the viewport only clips them
            LayoutElement element = content.GetComponent<LayoutElement>() ?? content.gameObject.AddComponent<LayoutElement>();
            // Heights are reset to -1, which means unset, so no earlier fixed height stays on the
            // grid.
            element.ignoreLayout = true;
            element.preferredHeight = -1f;
            element.minHeight = -1f;
            element.flexibleHeight = -1f;
            element.layoutPriority = 0;

            GameObject viewportObj = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            RectTransform viewport = viewportObj.GetComponent<RectTransform>();
            viewport.SetParent(root, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = new Vector2(-18f, 0f);
            Image viewportImage = viewportObj.GetComponent<Image>();
            // Fully transparent but a raycast target, so drags and wheel input over gaps between
            // icons still hit the scroll area.
            viewportImage.color = new Color(0f, 0f, 0f, 0f);
            viewportImage.raycastTarget = true;

            Scrollbar bar = CreateOutsideBar(root);

            content.SetParent(viewport, false);
            // Stretched across the viewport's top edge with a top pivot, so position zero shows
            // the first row and the grid grows downward.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 200f);
            content.localScale = Vector3.one;

            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // PreferredSize makes the grid's height follow its rows, and that height gives the
            // ScrollRect its scroll range.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scrollRect = rootObj.AddComponent<ScrollRect>();
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40f;
            scrollRect.verticalScrollbar = bar;
            // Permanent keeps the bar shown even when all icons fit.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.inertia = true;

            WelneNorScroll scroller = rootObj.GetComponent<WelneNorScroll>();
            scroller.Content = content;
            scroller.Scroll = scrollRect;
            scroller.PinToTop = true;
            return scroller;
        }

        private static void LockSlot(RectTransform root, float height)
        {
            if (!root)
            {
                return;
            }

            LayoutElement element = root.GetComponent<LayoutElement>() ?? root.gameObject.AddComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.layoutPriority = 20;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleHeight = 0f;
            element.preferredWidth = -1f;
            element.flexibleWidth = -1f;

            bool fillsParent = root.anchorMax.y - root.anchorMin.y > 0.9f;
            if (!fillsParent)
            {
                root.sizeDelta = new Vector2(Mathf.Max(64f, root.sizeDelta.x), height);
            }
        }

        /// <summary>
        /// Lowers a fixed column count on the icon grid so the columns fit the width of
        /// the slot without the scrollbar.
        /// </summary>
        private static void FitColumns(RectTransform content, RectTransform root)
        {
            // Worked example: slot 520, cell 70, spacing 10, padding 5 and 5 gives width 520 - 14
            // - 4 = 502, inner 502 - 10 + 10 = 502, step 80 and 6 columns, so a fixed count of 8
            // drops to 6.
            GridLayoutGroup grid = content ? content.GetComponent<GridLayoutGroup>() : null;
            if (!grid || grid.cellSize.x < 8f)
            {
                return;
            }

            float width = 0f;
            if (root)
            {
                width = root.rect.width > 48f ? root.rect.width : root.sizeDelta.x;
            }
            if (width < 48f)
            {
                width = content.rect.width;
            }

            width = Mathf.Max(64f, width - BarWidth - 4f);
            float step = grid.cellSize.x + grid.spacing.x;
            if (step < 8f)
            {
                return;
            }

            // One spacing is added back because the last column has no gap after it.
            float inner = width - grid.padding.left - grid.padding.right + grid.spacing.x;
            int columns = Mathf.Max(1, Mathf.FloorToInt(inner / step));
            // The count is only ever lowered, and only under FixedColumnCount; other constraints
            // are left to the grid.
            if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount && grid.constraintCount > columns)
            {
                grid.constraintCount = columns;
            }
        }

        private static Scrollbar CreateOutsideBar(RectTransform root)
        {
            GameObject barObj = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            RectTransform bar = barObj.GetComponent<RectTransform>();
            bar.SetParent(root, false);
            // Anchored to the root's right edge across its full height, BarWidth wide.
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(BarWidth, 0f);
            bar.anchoredPosition = Vector2.zero;
            Image track = barObj.GetComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.45f);

            GameObject handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handle = handleObj.GetComponent<RectTransform>();
            handle.SetParent(bar, false);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.offsetMin = new Vector2(2f, 2f);
            handle.offsetMax = new Vector2(-2f, -2f);
            Image handleImage = handleObj.GetComponent<Image>();
            handleImage.color = new Color(0.78f, 0.74f, 0.62f, 0.95f);

            Scrollbar scrollbar = barObj.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            // BottomToTop makes a value of 1 the top, which matches the ScrollRect's vertical
            // position where 1 shows the first row.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            return scrollbar;
        }

        /// <summary>
        /// Destroys every Canvas below the grid, except one on the grid itself, together with any
        /// GraphicRaycaster on the same object, since that component requires a Canvas beside it.
        /// </summary>
        private static void ClipNestedCanvases(RectTransform content)
        {
            Canvas[] canvases = content.GetComponentsInChildren<Canvas>(true);
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                if (!canvas || canvas.transform == content)
                {
                    continue;
                }
                GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster)
                {
                    UnityEngine.Object.Destroy(raycaster);
                }
                UnityEngine.Object.Destroy(canvas);
            }
        }

        public static void TickLookingGlass()
        {
        }

        /// <summary>
        /// Depth-first search of root and all its descendants, inactive ones included, returning
        /// the first Transform whose name matches exactly, or null.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (!root)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int c = 0; c < root.childCount; c++)
            {
                Transform found = FindNamed(root.GetChild(c), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
