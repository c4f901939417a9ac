// Stand-in for the game's proc chain mask: one bit per ProcType already in a hit's chain.
namespace RoR2
{
    public enum ProcType
    {
        Behemoth,
        Missile,
        ChainLightning,
        BounceNearby,
        LightningStrikeOnHit,
        FractureOnHit,
        MissileVoid,
        HealOnHit,
        BleedOnHit,
        Count,
    }

    public struct ProcChainMask
    {
        public uint mask;

        public void AddProc(ProcType procType)
        {
            mask |= 1u << (int)procType;
        }

        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;

        public override string ToString() => mask.ToString();
    }
}
