/*
 * Byte-sized biome classes, from open field to wasteland.
 */
namespace Zendenia.Core.World.Generation
{
    public enum BiomeKind : byte
    {
        Field,
        Mixed,
        Forest,
        Wasteland
    }
}
