// Stand-in for Unity's Resources: Load answers with the object the host side registered under the
// path; FindObjectsOfTypeAll finds components of every object (inactive too) and registered assets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();

        /// <summary>Host side: makes obj the answer for path.</summary>
        public static void Register(string path, Object obj) => Registered[path] = obj;

        /// <summary>Host side: forgets every registered object.</summary>
        public static void Clear() => Registered.Clear();

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            return path != null && Registered.TryGetValue(path, out Object found) && found && systemTypeInstance.IsInstanceOfType(found) ? found : null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToList())
            {
                if (!go)
                {
                    continue;
                }

                if (go is T self)
                {
                    found.Add(self);
                }

                found.AddRange(go.components.OfType<T>().Where(c => c));
            }

            foreach (T asset in Registered.Values.OfType<T>())
            {
                if (asset && !found.Contains(asset))
                {
                    found.Add(asset);
                }
            }

            return found.ToArray();
        }
    }
}
