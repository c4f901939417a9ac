// Stand-in for the game's buff catalog: holds the defs it is given, numbers them, and answers
// lookups by index and by name.
using System;
using System.Linq;

namespace RoR2
{
    public static class BuffCatalog
    {
        private static BuffDef[] _buffDefs = Array.Empty<BuffDef>();

        /// <summary>Every debuff and damage-over-time buff, rebuilt by SetBuffDefs.</summary>
        public static BuffIndex[] debuffAndDotsIndicesExcludingNoxiousThorns = Array.Empty<BuffIndex>();

        public static int buffCount => _buffDefs.Length;

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < _buffDefs.Length ? _buffDefs[i] : null;
        }

        /// <summary>The game's catalog setter, run through its hook chain.</summary>
        public static void SetBuffDefs(BuffDef[] newBuffDefs) =>
            On.RoR2.BuffCatalog.SetBuffDefs_Chain(SetBuffDefsOrig)(newBuffDefs);

        private static void SetBuffDefsOrig(BuffDef[] newBuffDefs)
        {
            _buffDefs = newBuffDefs ?? Array.Empty<BuffDef>();
            for (int i = 0; i < _buffDefs.Length; i++)
            {
                _buffDefs[i].buffIndex = (BuffIndex)i;
            }

            debuffAndDotsIndicesExcludingNoxiousThorns = _buffDefs
                .Where(d => d.isDebuff || d.isDOT)
                .Select(d => d.buffIndex)
                .ToArray();
        }
    }
}

namespace On.RoR2
{
    public static class BuffCatalog
    {
        public delegate void orig_SetBuffDefs(global::RoR2.BuffDef[] newBuffDefs);

        public delegate void hook_SetBuffDefs(orig_SetBuffDefs orig, global::RoR2.BuffDef[] newBuffDefs);

        public static event hook_SetBuffDefs SetBuffDefs;

        internal static orig_SetBuffDefs SetBuffDefs_Chain(orig_SetBuffDefs orig) => HookChain.Build(SetBuffDefs, orig);
    }
}
