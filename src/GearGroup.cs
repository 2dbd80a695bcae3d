using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using JetBrains.Annotations;
using Jotunn.Utils;
using Logger = Jotunn.Logger;
using Debug = UnityEngine.Debug;

namespace MaceThunderbrand
{
    /// <summary>
    /// One group of look settings for worn gear (armor or capes); fields stay null until assigned, the
    /// null-forgiving initializers only silence nullable warnings.
    /// </summary>
    internal sealed class GearGroup
    {
        /// <summary>
        /// Label for this group.
        /// </summary>
        public string Tag = null!;
        public ConfigEntry<bool> CrackTexture = null!;
        public ConfigEntry<float> CrackIntensity = null!;
        public ConfigEntry<float> GlowIntensity = null!;
        public ConfigEntry<float> CrackTiles = null!;
    }
}
