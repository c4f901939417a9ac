// Stand-in for the game's teleport helper: puts a body's feet at a position and stops its motion.
using UnityEngine;

namespace RoR2
{
    public static class TeleportHelper
    {
        public struct TeleportBodyArgs
        {
            public Vector3 targetPosition;
            public bool forceOutOfVehicle;
        }

        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (!body)
            {
                return;
            }

            body.transform.position += targetFootPosition - body.footPosition;
            CharacterMotor motor = body.characterMotor;
            if (motor)
            {
                motor.velocity = Vector3.zero;
            }
        }
    }
}
