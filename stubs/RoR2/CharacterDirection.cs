// Stand-in for the game's character direction: turns the body to face where it moves.
using UnityEngine;

namespace RoR2
{
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;

        private void Update()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(flat);
            }
        }
    }
}
