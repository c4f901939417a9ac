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

        /// <summary>The game's setter, called by the host side: numbers each def.</summary>
        public static void SetNetworkSoundEventDefs(NetworkSoundEventDef[] newDefs)
        {
            _defs = newDefs ?? Array.Empty<NetworkSoundEventDef>();
            for (int i = 0; i < _defs.Length; i++)
            {
                _defs[i].index = (NetworkSoundEventIndex)i;
            }
        }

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
