// Stand-in for Unity's Transform and RectTransform: the parent/child hierarchy and plain
// position, rotation and scale arithmetic; RectTransform only holds its layout values.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal List<Transform> Children = new List<Transform>();

        public virtual Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public Transform root => parentRef == null ? this : parentRef.root;

        public int childCount => Children.Count;

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// Applies the world scale before the world rotation. Unity instead applies each level's
        /// own scale and rotation in turn, so results differ when a parent has non-uniform scale
        /// and a child below it is rotated.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : local.x / s.x, s.y == 0f ? 0f : local.y / s.y, s.z == 0f ? 0f : local.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentRef?.Children.Remove(this);
            parentRef = newParent;
            newParent?.Children.Add(this);
            // Only position and rotation are restored, unlike Unity, which with worldPositionStays
            // also adjusts localScale to keep the world scale. A child moved under a parent scaled
            // by 2 therefore doubles in size here.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }

            if (!wasActive && gameObject.activeInHierarchy)
            {
                gameObject.WakeTree();
            }
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// A transform with no parent always reports 0 here, whereas Unity gives its order among
        /// the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentRef == null ? 0 : parentRef.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentRef == null)
            {
                return;
            }

            parentRef.Children.Remove(this);
            parentRef.Children.Insert(Mathf.Clamp(index, 0, parentRef.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentRef)
            {
                if (t == other)
                {
                    return true;
                }
            }

            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.Find(c => c.gameObject.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(Children).GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>The pivot's place relative to the anchor reference point in the parent's rect.</summary>
        public Vector2 anchoredPosition { get; set; }

        private float _localZ;

        /// <summary>The anchor reference point (inside the anchors, at the pivot's fraction) in the parent's local space.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                if (!(parentRef is RectTransform p))
                {
                    return Vector2.zero;
                }

                Rect pr = p.rect;
                Vector2 at = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(pr.x + pr.width * at.x, pr.y + pr.height * at.y);
            }
        }

        /// <summary>Follows from the anchors and anchoredPosition, as in Unity.</summary>
        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference;
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, _localZ);
            }

            set
            {
                Vector2 reference = AnchorReference;
                anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                _localZ = value.z;
            }
        }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>
        /// The rect from the parent's rect, the anchors and sizeDelta; there is no layout engine, so a
        /// root's size is what the host side or a layout component set.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parentRef is RectTransform p)
                {
                    Rect pr = p.rect;
                    size += Vector2.Scale(new Vector2(pr.width, pr.height), anchorMax - anchorMin);
                }

                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right of the rect, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }
}
