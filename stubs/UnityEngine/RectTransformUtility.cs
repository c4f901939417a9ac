// Stand-in for Unity's RectTransformUtility: screen/local conversions for RectTransforms. With a
// null camera (screen-space overlay) world space is screen pixels; with a camera the screen point
// is cast onto the rect's plane.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }

            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null)
            {
                return false;
            }

            // With no camera the point keeps its screen x and y and only takes the rect's z, so a
            // rect tilted out of the screen plane is not intersected as in Unity, which casts the
            // point along the forward axis onto the rect's plane.
            if (cam == null)
            {
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
                return true;
            }

            Vector3 origin = cam.transform.position;
            Vector3 direction = (cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 1f)) - origin).normalized;
            Vector3 normal = rect.rotation * Vector3.forward;
            float denominator = Vector3.Dot(direction, normal);
            if (Mathf.Abs(denominator) < 1e-6f)
            {
                return false;
            }

            float distance = Vector3.Dot(rect.position - origin, normal) / denominator;
            if (distance < 0f)
            {
                return false;
            }

            worldPoint = origin + direction * distance;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
            {
                return false;
            }

            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
