// Stand-in for the Unity engine's physics (UnityEngine): LayerMask over one fixed table of layer names.
namespace UnityEngine
{
    /// <summary>
    /// Finds a layer's index by linear search of the name table. GetMask ORs 1 &lt;&lt; index into
    /// the mask for each name found and skips unknown names.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] names = new string[32]
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "blocker", "Default_small",
            "smoke", "WaterVolume", "weapon", "camera", null, null, null, null
        };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++)
                if (names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new System.ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
