// Stand-in for the game's base content: static fields holding the defs the plug-in names directly.
// Each starts as a fresh named def; the host registers them in the catalogs (or replaces them).
using UnityEngine;

namespace RoR2
{
    public static class RoR2Content
    {
        /// <summary>
        /// Unlike the game, which fills these fields from its loaded content, each def here is a
        /// new empty ScriptableObject. It gets only a name and, for items and artifacts, tier,
        /// hidden flag and tokens, so icons, models and catalog indices stay unset until the host
        /// side sets them.
        /// </summary>
        internal static T Named<T>(string name) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        internal static ArtifactDef Artifact(string cachedName)
        {
            ArtifactDef def = Named<ArtifactDef>(cachedName);
            def.cachedName = cachedName;
            def.nameToken = "ARTIFACT_" + cachedName.ToUpperInvariant() + "_NAME";
            def.descriptionToken = "ARTIFACT_" + cachedName.ToUpperInvariant() + "_DESCRIPTION";
            return def;
        }

        public static class Items
        {
            public static ItemDef ExtraLife = Item("ExtraLife", ItemTier.Tier3, false);
            public static ItemDef InvadingDoppelganger = Item("InvadingDoppelganger", ItemTier.NoTier, true);

            private static ItemDef Item(string name, ItemTier tier, bool hidden)
            {
                ItemDef def = Named<ItemDef>(name);
                def.tier = tier;
                def.hidden = hidden;
                def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
                def.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
                return def;
            }
        }

        public static class Buffs
        {
            public static BuffDef Slow60 = Named<BuffDef>("bdSlow60");
            public static BuffDef Nullified = Named<BuffDef>("bdNullified");
            public static BuffDef HealingDisabled = Named<BuffDef>("bdHealingDisabled");
        }

        public static class Artifacts
        {
            public static ArtifactDef Glass = Artifact("Glass");
            public static ArtifactDef Bomb = Artifact("Bomb");
            public static ArtifactDef Sacrifice = Artifact("Sacrifice");
            public static ArtifactDef Enigma = Artifact("Enigma");
            public static ArtifactDef EliteOnly = Artifact("EliteOnly");
            public static ArtifactDef RandomSurvivorOnRespawn = Artifact("RandomSurvivorOnRespawn");
            public static ArtifactDef WeakAssKnees = Artifact("WeakAssKnees");
            public static ArtifactDef WispOnDeath = Artifact("WispOnDeath");
            public static ArtifactDef SingleMonsterType = Artifact("SingleMonsterType");
            public static ArtifactDef MixEnemy = Artifact("MixEnemy");
            public static ArtifactDef ShadowClone = Artifact("ShadowClone");
            public static ArtifactDef TeamDeath = Artifact("TeamDeath");
            public static ArtifactDef Swarms = Artifact("Swarms");
            public static ArtifactDef Command = Artifact("Command");
            public static ArtifactDef MonsterTeamGainsItems = Artifact("MonsterTeamGainsItems");
            public static ArtifactDef FriendlyFire = Artifact("FriendlyFire");
        }
    }
}
