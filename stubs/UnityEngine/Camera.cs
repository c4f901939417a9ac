// Stand-in for Unity's Camera: a perspective projection computed from its transform, field of view
// and the Screen size; nothing renders.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public int pixelWidth => Screen.width;

        public int pixelHeight => Screen.height;

        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>Screen pixels from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float scale = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z == 0f ? 1e-6f : local.z;
            float ndcX = local.x * scale / aspect / z;
            float ndcY = local.y * scale / z;
            return new Vector3((ndcX + 1f) * 0.5f * pixelWidth, (ndcY + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float scale = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float ndcX = position.x / pixelWidth * 2f - 1f;
            float ndcY = position.y / pixelHeight * 2f - 1f;
            var local = new Vector3(ndcX * aspect * position.z / scale, ndcY * position.z / scale, position.z);
            return transform.position + transform.rotation * local;
        }
    }
}
