// Stand-in for the game's effect spawner; only its sound part is used: a network sound event is
// posted to the sound engine (in the one-process loopback that covers every client).
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    public static class EffectManager
    {
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
            string eventName = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(soundEventIndex);
            if (!string.IsNullOrEmpty(eventName))
            {
                AkSoundEngine.PostEvent(eventName, ulong.MaxValue);
            }
        }
    }
}
