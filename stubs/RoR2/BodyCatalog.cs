// Stand-in for the game's body catalog (and BodyIndex): the body prefabs the host side registers,
// numbered in order, looked up by index or name.
using System;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1,
    }

    public static class BodyCatalog
    {
        private static GameObject[] _bodyPrefabs = Array.Empty<GameObject>();

        /// <summary>The game's setter, called by the host side: numbers each prefab's CharacterBody.</summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            _bodyPrefabs = newBodyPrefabs ?? Array.Empty<GameObject>();
            for (int i = 0; i < _bodyPrefabs.Length; i++)
            {
                CharacterBody body = _bodyPrefabs[i] ? _bodyPrefabs[i].GetComponent<CharacterBody>() : null;
                if (body)
                {
                    body.bodyIndex = (BodyIndex)i;
                }
            }
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int i = (int)bodyIndex;
            return i >= 0 && i < _bodyPrefabs.Length ? _bodyPrefabs[i] : null;
        }

        /// <summary>The prefab's object name, or null for an unknown index.</summary>
        public static string GetBodyName(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }
    }
}
