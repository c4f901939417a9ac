// Stand-in for the game's catalog of sound events that are played for every client: defs the
// host side registers, numbered in order and found by event name.
using System;
using UnityEngine;

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1,
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName = "";

        public NetworkSoundEventIndex index { get; set; } = NetworkSoundEventIndex.Invalid;
    }

    public static class NetworkSoundEventCatalog
    {
        private static NetworkSoundEventDef[] _defs = Array.Empty<NetworkSoundEventDef>();

        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(string eventName)
        {
            for (int i = 0; i < _defs.Length; i++)
            {
                if (_defs[i] && _defs[i].eventName == eventName)
                {
                    return (NetworkSoundEventIndex)i;
                }
            }

            return NetworkSoundEventIndex.Invalid;
        }

        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < _defs.Length && _defs[i] ? _defs[i].eventName : null;
        }
    }
}
