/*
 * Byte-sized area types, from None at 0 to FishFarm at 43.
 */
namespace Shared
{
    public enum EAreaType : byte
    {
        None,
        Forestry,
        WheatFarm,
        FlaxFarm,
        Mine,
        Unknown,
        /// <summary>
        /// The explicit 7 leaves 6 unnamed, and GuardDaySlinger follows as 8. Every later member
        /// counts up implicitly, so inserting or removing one renumbers all that follow it.
        /// </summary>
        BerryFarm = 7,
        GuardDaySlinger,
        GuardDayBow,
        GuardDayCrossbow,
        GuardDayMatchlock,
        GuardNightSlinger,
        GuardNightBow,
        GuardNightCrossbow,
        GuardNightMatchlock,
        AlkanetFarm,
        HollyhockFarm,
        WolfsbaneFarm,
        DiggerArea,
        ConstructionJob,
        BuilderArea,
        DiggerSpecial,
        BarleyFarmer,
        CabbageFarmer,
        Beekeeper,
        ChickenFarmer,
        WaterGatherer,
        Fisherman,
        OliveFarmer,
        TeaFarmer,
        SilkWormFarmer,
        RiceFarmer,
        PotatoFarmer,
        TomatoFarmer,
        CottonFarmer,
        CassavaFarm,
        BananaFarm,
        PapyrusFarm,
        SugarcaneFarm,
        CoffeebeanFarm,
        CacaoFarm,
        VanillaFarm,
        FishFarm,
    }
}
