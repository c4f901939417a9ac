// Stand-in for the game's LocalUser: a player sitting at this machine, with their profile and the
// camera rig they look through (both set by the host side). Also UserProfile.
namespace RoR2
{
    public class LocalUser
    {
        public UserProfile userProfile;

        public CameraRigController cameraRigController;
    }

    public class UserProfile
    {
        public string name = "";
    }
}
