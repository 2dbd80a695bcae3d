// Stand-in for the game (assembly_valheim): internal helpers (console lines, names, number formats).
using System.Globalization;
using UnityEngine;

namespace ValheimStandIn
{
    internal static class Say
    {
        // The game's global Console type hides System.Console here, so it is named in full.
        internal static void Line(string text) { System.Console.WriteLine(text); }

        internal static string F(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }

        internal static string V(Vector3 v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }

        internal static string Loc(string text)
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        internal static string Name(Character c)
        {
            if (c == null) return "nobody";
            return c.DisplayName();
        }

        internal static string Item(ItemDrop.ItemData item)
        {
            if (item == null) return "nothing";
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name)) return Loc(item.m_shared.m_name);
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : "item";
        }

        // The hash of an item as VisEquipment and ObjectDB use it: its prefab name's stable hash.
        internal static int Hash(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        }

        internal static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                if (c.name == name) return c;
                Transform d = FindDeep(c, name);
                if (d != null) return d;
            }
            return null;
        }
    }
}
