using Zendenia.Core.Math;

namespace Zendenia.Core.Inventory
{
    /// <summary>
    /// Collider of an item lying on the ground; the same box on server and client.
    /// </summary>
    public static class WorldItemCollision
    {
        const float HalfWidth = 0.25f;
        const float Height = 0.3f;
        /// <summary>Items rest a few centimetres above the ground, so the box reaches below them.</summary>
        const float Below = 0.06f;

        /// <summary>
        /// A 0.5 × 0.5 m box centred on the item in X and Z, from just under it to 0.3 m above.
        /// </summary>
        public static Aabb Box(Vec3 position)
        {
            return new Aabb(
                new Vec3(position.X - HalfWidth, position.Y - Below, position.Z - HalfWidth),
                new Vec3(position.X + HalfWidth, position.Y + Height, position.Z + HalfWidth));
        }
    }
}
