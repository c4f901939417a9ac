// Stand-in for the game's input bank: the movement, aim and button state a body is driven by
// (filled by the player's controls or by its AI).
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState rawMoveUp;
        public ButtonState rawMoveDown;
        public ButtonState rawMoveLeft;
        public ButtonState rawMoveRight;

        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            /// <summary>Moves the current state to wasDown and takes newState.</summary>
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }
    }
}
