// Stand-in for the game's character motor: moves the body each fixed step along moveDirection at
// the body's move speed (plain kinematics, no collision or gravity).
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        /// <summary>Wished direction of travel (length up to 1), set by input or AI.</summary>
        public Vector3 moveDirection;

        public Vector3 velocity;

        public CharacterBody body => GetComponent<CharacterBody>();

        private void FixedUpdate()
        {
            CharacterBody b = body;
            float speed = b ? b.moveSpeed : 0f;
            Vector3 horizontal = moveDirection;
            horizontal.y = 0f;
            velocity = new Vector3(horizontal.x * speed, velocity.y, horizontal.z * speed);
            transform.position += velocity * Time.fixedDeltaTime;
        }
    }
}
