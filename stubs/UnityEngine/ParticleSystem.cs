// Stand-in for Unity's ParticleSystem: it only knows whether it is playing.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;

        /// <summary>
        /// Ignores stopBehavior, unlike Unity, where StopEmittingAndClear also removes the live
        /// particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                {
                    child.isPlaying = false;
                }
            }
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }
}
