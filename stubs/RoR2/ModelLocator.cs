// Stand-in for the game's model locator: points from a body to the object carrying its model.
using UnityEngine;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        /// <summary>The model's transform (set by the host side; usually a child of the body).</summary>
        public Transform modelTransform;
    }
}
