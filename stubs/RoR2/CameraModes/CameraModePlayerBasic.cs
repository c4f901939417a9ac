// Stand-in for the game's camera modes: the base type a rig's cameraMode holds and the ordinary
// over-the-shoulder player mode (one shared instance).
namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
    }

    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();
    }
}
