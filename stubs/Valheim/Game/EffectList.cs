// Stand-in for the game (assembly_valheim): EffectList, a list of effect prefabs made at a point.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes a copy of every enabled prefab at the point (under the parent when the entry attaches)
    // and returns them.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
                               int variant = -1, ZDOID id = default(ZDOID))
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab);
            go.transform.position = basePos;
            go.transform.rotation = baseRot;
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (data.m_scale && !Mathf.Approximately(scale, 1f)) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }

    // A deep copy (new entries), as the engine's serialization would make.
    internal EffectList Copy()
    {
        EffectList copy = new EffectList();
        if (m_effectPrefabs == null) { copy.m_effectPrefabs = null; return copy; }
        copy.m_effectPrefabs = new EffectData[m_effectPrefabs.Length];
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            EffectData d = m_effectPrefabs[i];
            copy.m_effectPrefabs[i] = d == null ? null : new EffectData
            {
                m_prefab = d.m_prefab, m_enabled = d.m_enabled, m_attach = d.m_attach, m_scale = d.m_scale
            };
        }
        return copy;
    }
}
