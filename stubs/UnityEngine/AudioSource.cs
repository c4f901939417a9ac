// Stand-in for Unity's AudioSource: holds its settings; plays nothing.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public void Stop()
        {
        }
    }
}
