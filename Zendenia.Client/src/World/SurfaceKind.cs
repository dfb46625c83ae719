/*
 * Names world surface materials, from ground and road types through building materials to water,
 * numbered from zero in listed order.
 */
namespace Zendenia.Client.World
{
    public enum SurfaceKind
    {
        Dirt,
        Grass,
        Foliage,
        Asphalt,
        WetAsphalt,
        Concrete,
        ConcreteStain,
        Curb,
        Sidewalk,
        Brick,
        BrickDark,
        Plaster,
        Wood,
        Metal,
        RustyMetal,
        RoofTile,
        WindowDark,
        WindowGlow,
        Sand,
        Water,
        Puddle,
        Stone,
        RoofShingle
    }
}
