// Stand-in for the game's path-based asset loader: answers with the objects the host side
// registered under a path; an unknown path gives null.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();

        /// <summary>Host-side setup: makes an object loadable under a path.</summary>
        public static void Register(string path, Object asset)
        {
            Registered[path] = asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            return path != null && Registered.TryGetValue(path, out Object asset) ? asset as T : null;
        }
    }
}
