// Stand-in for Unity's Animator and legacy Animation: they hold their settings; nothing animates.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed { get; set; } = 1f;
    }

    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; } = true;

        public void Stop() => isPlaying = false;
    }
}
