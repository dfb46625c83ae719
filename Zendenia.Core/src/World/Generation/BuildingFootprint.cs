using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Math;

namespace Zendenia.Core.World.Generation
{
    public enum BuildingArchetype : byte
    {
        Shack,
        House,
        Block,
        Warehouse,
        Ruin,
        // Drawn by the client's camp renderer; the generator never produces it.
        Windmill
    }

    public enum BuildingShape : byte
    {
        /// <summary>
        /// Rect is 0, so a default shape is Rect.
        /// </summary>
        Rect,
        L,
        U,
        MultiSection
    }
}
