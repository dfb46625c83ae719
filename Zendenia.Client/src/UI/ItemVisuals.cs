using System.Collections.Generic;
using Zendenia.Core.Inventory;
using UnityEngine;
using UnityEngine.UI;

namespace Zendenia.Client.UI
{
    /// <summary>
    /// How items look: names, inventory cell labels, colour icons and the see-through materials of
    /// items lying in the world. There is no icon art; a cell icon is a block of the item's
    /// category colour.
    /// </summary>
    public static class ItemVisuals
    {
        private const int CellLabelLength = 18;
        private static readonly Dictionary<ItemCategory, Material> worldMaterials = new Dictionary<ItemCategory, Material>();
        private static readonly Dictionary<ItemCategory, Material> outlineMaterials = new Dictionary<ItemCategory, Material>();

        public static string DisplayName(string itemId) => ItemCatalog.DisplayName(itemId);

        /// <summary>The display name, cut with an ellipsis when it would not fit a 64 px cell.</summary>
        public static string CellLabel(string itemId)
        {
            string name = ItemCatalog.DisplayName(itemId) ?? string.Empty;
            return name.Length <= CellLabelLength ? name : name.Substring(0, CellLabelLength - 1) + "…";
        }

        public static void ApplyIcon(Image icon, string itemId, bool empty)
        {
            if (icon == null) return;
            // An empty cell shows no icon; an unknown id gets the dim placeholder.
            if (empty) { icon.color = new Color(0f, 0f, 0f, 0f); return; }
            Color color = ItemCatalog.TryGet(itemId, out ItemDef def) ? CategoryColor(def.Category) : UiFactory.Dim;
            color.a = 0.9f;
            icon.color = color;
        }

        public static Color CategoryColor(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.Metal: return new Color(0.55f, 0.58f, 0.62f);
                case ItemCategory.Cloth: return new Color(0.62f, 0.52f, 0.44f);
                case ItemCategory.Parts: return new Color(0.50f, 0.55f, 0.48f);
                case ItemCategory.Material: return new Color(0.58f, 0.46f, 0.32f);
                case ItemCategory.Food: return new Color(0.78f, 0.62f, 0.30f);
                case ItemCategory.Water: return new Color(0.36f, 0.58f, 0.80f);
                case ItemCategory.Medical: return new Color(0.82f, 0.34f, 0.32f);
                case ItemCategory.Currency: return new Color(0.90f, 0.78f, 0.36f);
                case ItemCategory.Tool: return new Color(0.70f, 0.52f, 0.26f);
                case ItemCategory.Clothing: return new Color(0.44f, 0.50f, 0.40f);
                case ItemCategory.Door: return new Color(0.48f, 0.36f, 0.24f);
                case ItemCategory.Container: return new Color(0.56f, 0.44f, 0.30f);
                case ItemCategory.Structure: return new Color(0.52f, 0.48f, 0.42f);
                case ItemCategory.Weapon: return new Color(0.74f, 0.30f, 0.24f);
                case ItemCategory.Ammo: return new Color(0.86f, 0.56f, 0.22f);
                case ItemCategory.Carry: return new Color(0.40f, 0.46f, 0.56f);
                default: return new Color(0.60f, 0.60f, 0.60f);
            }
        }

        /// <summary>
        /// One transparent lit material per category. Callers tint it per item with a property
        /// block and vary the alpha, so it has to blend.
        /// </summary>
        public static Material WorldMaterial(ItemCategory category)
        {
            if (!worldMaterials.TryGetValue(category, out Material material))
            {
                material = CreateTransparent("Universal Render Pipeline/Lit", "WorldItem_" + category, CategoryColor(category));
                worldMaterials[category] = material;
            }
            return material;
        }

        /// <summary>Unlit transparent shell drawn around the item.</summary>
        public static Material WorldOutlineMaterial(ItemCategory category)
        {
            if (!outlineMaterials.TryGetValue(category, out Material material))
            {
                Color color = CategoryColor(category) * 1.4f;
                color.a = 0.35f;
                material = CreateTransparent("Universal Render Pipeline/Unlit", "WorldItemOutline_" + category, color);
                outlineMaterials[category] = material;
            }
            return material;
        }

        private static Material CreateTransparent(string urpShader, string name, Color color)
        {
            Shader shader = Shader.Find(urpShader);
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            var material = new Material(shader) { name = name };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // URP surface type and blend setup for alpha blending; the built-in fallbacks are
            // transparent shaders already.
            if (shader != null && shader.name == urpShader)
            {
                material.SetFloat("_Surface", 1f);
                material.SetFloat("_Blend", 0f);
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }
            material.renderQueue = 3000;
            return material;
        }
    }
}
