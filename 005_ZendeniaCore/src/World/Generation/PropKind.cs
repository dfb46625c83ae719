using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public enum PropKind : byte
    {
        None,
        Well,
        Shed,
        WoodPile,
        Bench,
        Barrel,
        Awning,
        Debris,
        // Clutter pass-2 variety (generator rolls only; legacy kinds stay first).
        LampPost,
        CarHusk,
        ConcreteBlock,
        Sandbags,
        Barrier,
        Booth,
        Crater,
        Stump,
        Log,
        Boulder,
        Shrub,
        HayBale,
        PowerPole,
        FenceSegment,
        HedgeSegment,
        FenceRemnant,
        Signpost,
        TrashPile,
        WaterTank,
        BrickPile,
        // Seaport / riverside set: port massing, depot open ends, and moored vessels.
        SeaContainer = 28,
        PortCrane,
        Pier,
        Barge,
        QuayBollard,
        Barricade,
        Sandbag,
        // Industry + seized-port kit.
        Tent,
        WatchPost,
        Cache,
        BarrierGate,
        TireStack,
        IronSheet,
        Cage,
        MarketAwning,
        MooredVessel,
        // Aliases (same ids as SeaContainer, PortCrane, MooredVessel).
        Container = SeaContainer,
        Crane = PortCrane,
        Vessel = MooredVessel
    }
}
