// Stand-in for the game's master catalog: the master prefabs the host side registers, numbered in
// order, looked up by index, by name, or by the body they spawn.
using System;
using RoR2.CharacterAI;
using UnityEngine;

namespace RoR2
{
    public static class MasterCatalog
    {
        private static GameObject[] _masterPrefabs = Array.Empty<GameObject>();

        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public static readonly MasterIndex none = new MasterIndex(-1);

            private readonly int _i;

            public MasterIndex(int i)
            {
                _i = i;
            }

            public static explicit operator int(MasterIndex masterIndex) => masterIndex._i;

            public static explicit operator MasterIndex(int i) => new MasterIndex(i);

            public static bool operator ==(MasterIndex a, MasterIndex b) => a._i == b._i;

            public static bool operator !=(MasterIndex a, MasterIndex b) => a._i != b._i;

            public bool Equals(MasterIndex other) => other._i == _i;

            public override bool Equals(object obj) => obj is MasterIndex other && Equals(other);

            public override int GetHashCode() => _i;

            public override string ToString() => _i.ToString();
        }

        /// <summary>The game's setter, called by the host side: numbers each prefab's CharacterMaster.</summary>
        public static void SetEntries(GameObject[] newMasterPrefabs)
        {
            _masterPrefabs = newMasterPrefabs ?? Array.Empty<GameObject>();
            for (int i = 0; i < _masterPrefabs.Length; i++)
            {
                CharacterMaster master = _masterPrefabs[i] ? _masterPrefabs[i].GetComponent<CharacterMaster>() : null;
                if (master)
                {
                    master.masterIndex = new MasterIndex(i);
                }
            }
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex)
        {
            int i = (int)masterIndex;
            return i >= 0 && i < _masterPrefabs.Length ? _masterPrefabs[i] : null;
        }

        public static MasterIndex FindMasterIndex(string masterName)
        {
            for (int i = 0; i < _masterPrefabs.Length; i++)
            {
                if (_masterPrefabs[i] && _masterPrefabs[i].name == masterName)
                {
                    return new MasterIndex(i);
                }
            }

            return MasterIndex.none;
        }

        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));

        /// <summary>The first AI master (one with a BaseAI) whose body prefab is the given body.</summary>
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex)
        {
            for (int i = 0; i < _masterPrefabs.Length; i++)
            {
                GameObject prefab = _masterPrefabs[i];
                CharacterMaster master = prefab ? prefab.GetComponent<CharacterMaster>() : null;
                if (!master || !prefab.GetComponent<BaseAI>() || !master.bodyPrefab)
                {
                    continue;
                }

                CharacterBody body = master.bodyPrefab.GetComponent<CharacterBody>();
                if (body && body.bodyIndex == bodyIndex)
                {
                    return new MasterIndex(i);
                }
            }

            return MasterIndex.none;
        }
    }
}
