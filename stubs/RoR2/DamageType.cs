// Stand-in for the game's damage type flags: DamageType, DamageTypeExtended, DamageSource and the
// DamageTypeCombo that carries all three on a hit.
using System;

namespace RoR2
{
    /// <summary>
    /// Only some of the game's damage flags are defined here. The game's enum also has others, such
    /// as ResetCooldownsOnKill and VoidDeath.
    /// </summary>
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1,
        BypassArmor = 2,
        IgniteOnHit = 4,
        Freeze2s = 8,
        ClayGoo = 16,
        BleedOnHit = 32,
        Silent = 64,
        BypassOneShotProtection = 128,
        SlowOnHit = 256,
        Shock5s = 512,
        Stun1s = 1024,
        BypassBlock = 2048,
        FallDamage = 4096,
        CrippleOnHit = 8192,
        PoisonOnHit = 16384,
        WeakOnHit = 32768,
        AOE = 65536,

        /// <summary>Marks a damage-over-time tick (flag 67108864).</summary>
        DoT = 67108864,
    }

    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0,
        UkuleleCopied = 1,
    }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        Equipment = 16,
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) =>
            new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);

        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);

        public override string ToString() => $"{damageType} | {damageTypeExtended} | {damageSource}";
    }
}
