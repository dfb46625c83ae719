/*
 * Places fixed district signposts at hard-coded map points. Each one is a post, a board and a cap
 * built from cube primitives, with a text label on the board's front. Create builds every sign
 * immediately, and nothing changes them afterwards. Each sign is turned to face the map origin,
 * and its label is shown only from the front.
 */
using UnityEngine;

namespace Zendenia.Client.World
{
    // Таблички с названиями районов, стоящие прямо в мире.
    public sealed class DistrictSignView : MonoBehaviour
    {
        /// <summary>
        /// X and Z are world coordinates on the ground plane; the sign's height always starts at 0.
        /// </summary>
        struct Sign
        {
            public string Name;
            public float X;
            public float Z;

            public Sign(string name, float x, float z)
            {
                Name = name;
                X = x;
                Z = z;
            }
        }

        // X/Z — точка, у которой стоит знак.
        static readonly Sign[] Signs =
        {
            new Sign("СТАРЫЕ ДОКИ", -60f, 0f),
            new Sign("ПРИСТАНЬ ВЕРРЕН", -20f, -46f),
            new Sign("КПП «ШЛАГБАУМЫ»", 12f, 140f),
            new Sign("СТАРЫЕ ДВОРЫ", -40f, 55f),
            new Sign("КВАРТАЛ ТКАЧЕЙ", 4f, 66f),
            new Sign("ПЛОЩАДЬ УЧЁТА", 94f, 62f),
            new Sign("НИЖНИЕ СКЛАДЫ", 135f, 104f),
            new Sign("ТУПИК ЖЕСТЯНЩИКОВ", 52f, 100f),
            new Sign("ПРОСЕКА КАНЦЕЛЯРИИ", 96f, 90f),
            new Sign("БОЛЬНИЧНЫЙ ПРОЕЗД", 96f, 10f),
            new Sign("КОПТИЛЬНИ", 60f, -6f),
        };

        /// <summary>
        /// Post colours both the post and the cap, Board colours the board and Ink colours the
        /// label text.
        /// </summary>
        static readonly Color Post = new Color(0.24f, 0.18f, 0.12f);
        static readonly Color Board = new Color(0.36f, 0.28f, 0.18f);
        static readonly Color Ink = new Color(0.9f, 0.84f, 0.68f);

        public static DistrictSignView Create(Transform parent)
        {
            GameObject go = new GameObject("DistrictSignView");
            go.transform.SetParent(parent, false);
            DistrictSignView view = go.AddComponent<DistrictSignView>();
            view.Build();
            return view;
        }

        void Build()
        {
            // The array index becomes part of each root's name, so reordering Signs renames the
            // objects.
            for (int i = 0; i < Signs.Length; i++) BuildSign(i, Signs[i]);
        }

        void BuildSign(int index, Sign sign)
        {
            Vector3 position = new Vector3(sign.X, 0f, sign.Z);
            // Знак развёрнут относительно центра карты.
            float yaw = Mathf.Atan2(-sign.X, -sign.Z) * Mathf.Rad2Deg;

            GameObject root = new GameObject("DistrictSign_" + index);
            root.transform.SetParent(transform, false);
            root.transform.position = position;
            root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // The post is 2.2 high and centred at 1.1, so it stands on the ground. The board is
            // centred at 2.05, and the cap sits on top of it at 2.4.
            Part(root.transform, "Post", new Vector3(0f, 1.1f, 0f), new Vector3(0.14f, 2.2f, 0.14f), Post);
            Part(root.transform, "Board", new Vector3(0f, 2.05f, 0.02f), new Vector3(2.2f, 0.62f, 0.08f), Board);
            Part(root.transform, "Cap", new Vector3(0f, 2.4f, 0.02f), new Vector3(2.3f, 0.06f, 0.12f), Post);

            GameObject labelObject = new GameObject("Label");
            labelObject.transform.SetParent(root.transform, false);
            // The board spans z -0.02 to 0.06, so z = -0.06 puts the label 0.04 in front of its -Z
            // face.
            labelObject.transform.localPosition = new Vector3(0f, 2.06f, -0.06f);
            TextMesh label = labelObject.AddComponent<TextMesh>();
            label.text = sign.Name;
            label.font = Zendenia.Client.UI.UiFactory.Font;
            label.fontSize = 48;
            label.characterSize = 0.055f;
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.color = Ink;
            // Надпись видна только с лицевой стороны щита.
            WorldLabelOcclusion occlusion = labelObject.AddComponent<WorldLabelOcclusion>();
            occlusion.SingleSided = true;
            // Vector3.back is local -Z, the same side the label was placed on.
            occlusion.FrontLocal = Vector3.back;
        }

        static void Part(Transform parent, string name, Vector3 localPosition,
            Vector3 size, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = size;

            Collider col = part.GetComponent<Collider>();
            // Removing the collider keeps the sign out of physics and raycasts. Destroy is
            // deferred, so the collider lasts until the end of the frame.
            if (col != null) Destroy(col);

            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer == null) return;
            // Each part gets its own new material, using URP Lit when that shader is found and
            // Standard otherwise.
            Material material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            renderer.material = material;
        }
    }
}
