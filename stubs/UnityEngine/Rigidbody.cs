// Stand-in for Unity's Rigidbody: holds its switches; there is no simulation.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public bool detectCollisions { get; set; } = true;
    }
}
