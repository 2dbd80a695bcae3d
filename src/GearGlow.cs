/*
 * Two kinds of work run off static entry points here. Size and OnAttached rescale shield objects,
 * while Tick runs at most four times a second and keeps one Worn record per player. Refresh
 * decides for each player whether the effect is on. Turning it on paints each equipment object
 * once and adds the skin emission and the aura; Restore undoes all of it from the saved materials
 * and emission values. VisEquipment fields are read by reflection through a name cache, and prefab
 * answers per hash are memoised once a prefab is found. ThunderbrandAura carries the body arcs,
 * sparks and light, and fades itself out after End.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MaceThunderbrand {
    // While a player holds the Thunderbrand (or has it in flight), their shield, armor and
    // cape are repainted with a glowing crack texture, the skin gets a matching emission
    // map, and a body aura plays. Everything is put back once the Mace is gone.
    internal static class GearGlow {
        /// <summary>
        /// Time at which Tick next does work; each run pushes it 0.25 s ahead.
        /// </summary>
        private static float next;
        /// <summary>
        /// Shared by Refresh failures in Tick and flare failures in Drawn, so only the first of
        /// either kind is logged.
        /// </summary>
        private static bool failLogged;
        private static bool sizeFailLogged;

        /// <summary>
        /// Skipped entirely when ShieldsLeftToFirebrand is set. Only Shield slots (left hand and
        /// left back) are fitted. Each player's work sits in its own try, so one failing player
        /// does not stop the rest, and only the first failure is logged.
        /// </summary>
        internal static void Size() {
            if (Plugin.ShieldsLeftToFirebrand) return;
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return;
            for (int i = 0; i < players.Count; i++) {
                Player player = players[i];
                if (player == null) continue;
                try {
                    var vis = player.GetComponent<VisEquipment>();
                    if (vis == null) continue;
                    for (int s = 0; s < Slots.Length; s++) {
                        if (Slots[s].Kind == Kind.Shield) FitSlot(vis, Slots[s]);
                    }
                } catch (Exception e) {
                    if (!sizeFailLogged) {
                        sizeFailLogged = true;
                        Plugin.Log.LogWarning("[Shields] could not size a player's shield: " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// A hash of 0 is an empty slot. Non-shield items and a missing instance field or object
        /// leave the slot untouched.
        /// </summary>
        private static void FitSlot(VisEquipment vis, Slot slot) {
            int hash = Hash(vis, slot.HashField);
            if (hash == 0 || !IsShieldHash(hash)) return;
            FieldInfo field = Field(slot.InstanceField);
            GameObject go = field != null ? field.GetValue(vis) as GameObject : null;
            if (go == null) return;
            Fit(go, hash, slot.Back);
        }

        /// <summary>
        /// Called per attached object. A name starting with "attach_back" marks the back-mounted
        /// variant.
        /// </summary>
        internal static void OnAttached(int hash, GameObject go) {
            if (go == null || hash == 0 || Plugin.ShieldsLeftToFirebrand || !IsShieldHash(hash)) return;
            Fit(go, hash, go.name.StartsWith("attach_back"));
        }

        /// <summary>
        /// The ShieldSized marker makes scaling happen once per object, so calls from both Size and
        /// OnAttached cannot compound. The marker is added even when the factor is near 1, but not
        /// when the prefab is missing, which lets a later call retry. Example: a factor of 1.003 is
        /// within 0.005 and leaves the scale alone, while 1.2 multiplies localScale by 1.2.
        /// </summary>
        private static void Fit(GameObject go, int hash, bool back) {
            if (go.GetComponent<ShieldSized>() == null) {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                if (prefab == null) return;
                go.AddComponent<ShieldSized>();
                float factor = Plugin.RoundShieldFactor(prefab);
                if (Mathf.Abs(factor - 1f) > 0.005f) {
                    go.transform.localScale = go.transform.localScale * factor;
                }
            }
            // ShieldBackFit is added independently of the sizing marker, once per back-mounted
            // object.
            if (back && go.GetComponent<ShieldBackFit>() == null) {
                go.AddComponent<ShieldBackFit>();
            }
        }

        internal static void Tick() {
            if (Time.time < next) return;
            next = Time.time + 0.25f;
            List<Player> players = Player.GetAllPlayers();
            // With no players, every record is dropped.
            if (players == null || players.Count == 0) {
                worn.Clear();
                return;
            }
            // Read once per run, so every player in a tick sees the same setting.
            bool enabled = Plugin.GearWithMace.Value;
            foreach (Player player in players) {
                if (player == null) continue;
                try {
                    Refresh(player, enabled);
                } catch (Exception e) {
                    if (!failLogged) {
                        failLogged = true;
                        Plugin.Log.LogWarning("[Gear] could not dress a player's gear: " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
            // Stale keys are gathered into the reused gone list first, because removing from worn
            // while iterating it would throw. A key goes when its Player is destroyed (Unity null)
            // or no longer listed.
            gone.Clear();
            foreach (KeyValuePair<Player, Worn> entry in worn) {
                if (entry.Key == null || !players.Contains(entry.Key)) gone.Add(entry.Key);
            }
            foreach (Player player in gone) {
                worn.Remove(player);
            }
        }

        /// <summary>
        /// A record is created only while the feature is enabled. Dress runs every tick for each
        /// slot, but DressOne skips objects already in Done.
        /// </summary>
        private static void Refresh(Player p, bool enabled) {
            Worn w;
            if (!worn.TryGetValue(p, out w)) {
                if (!enabled) return;
                w = new Worn();
                worn[p] = w;
            }
            var vis = p.GetComponent<VisEquipment>();
            // Holding the Mace in hand or on the back counts, and so does having it in flight; a
            // dead player is always off.
            bool on = enabled && vis != null && !p.IsDead() && (HoldsThunderbrand(vis) || ThrowNet.InFlight(p));
            if (!on) {
                if (w.Active) Restore(w);
                return;
            }
            // Drawn runs before Active is set, so the flare fires only on the off-to-on
            // transition.
            if (!w.Active) Drawn(p, w);
            w.Active = true;
            // Destroyed objects are pruned so that re-spawned gear, which is a new GameObject,
            // gets painted again.
            w.Done.RemoveWhere(IsGone);
            foreach (Slot slot in Slots) {
                Dress(vis, w, slot);
            }
            SkinUpdate(vis, w);
            AuraUpdate(p, w);
        }

        /// <summary>
        /// No flare within 3 s of the record's creation or within 2 s of the last one. None beyond
        /// 80 m from the local player (6400 is 80 squared); with no local player the distance test
        /// is skipped. LastFlare starts at -10 so the 2 s gap never blocks the first flare.
        /// </summary>
        private static void Drawn(Player p, Worn w) {
            if (!Plugin.GearFlare.Value || p.IsDead()) return;
            float now = Time.time;
            if (now - w.Born < 3f || now - w.LastFlare < 2f) return;
            Player local = Player.m_localPlayer;
            if (local != null && (p.transform.position - local.transform.position).sqrMagnitude > 6400f) return;
            w.LastFlare = now;
            try {
                ThunderbrandFlare.Play(p.transform);
            } catch (Exception e) {
                if (!failLogged) {
                    failLogged = true;
                    Plugin.Log.LogWarning("[Gear] could not play the flash: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        private static bool IsGone(GameObject go) {
            return go == null;
        }

        /// <summary>
        /// The aura is created once and kept in w.Aura. Create returns null when Volt is not ready,
        /// so a later tick retries. Switching BodyArcs off ends a running aura.
        /// </summary>
        private static void AuraUpdate(Player p, Worn w) {
            if (!Plugin.BodyArcs.Value) {
                AuraOff(w);
                return;
            }
            if (w.Aura == null) w.Aura = ThunderbrandAura.Create(p.transform);
        }

        private static void AuraOff(Worn w) {
            if (w.Aura == null) return;
            w.Aura.End();
            w.Aura = null;
        }

        /// <summary>
        /// Checks the right-hand and right-back hashes by prefab name, then falls back to a
        /// ThunderbrandHead component on the right-hand instance.
        /// </summary>
        private static bool HoldsThunderbrand(VisEquipment vis) {
            if (IsThunderbrandHash(Hash(vis, "m_currentRightItemHash")) || IsThunderbrandHash(Hash(vis, "m_currentRightBackItemHash"))) return true;
            FieldInfo field = Field("m_rightItemInstance");
            GameObject go = field != null ? field.GetValue(vis) as GameObject : null;
            return go != null && go.GetComponent<ThunderbrandHead>() != null;
        }

        /// <summary>
        /// Results are cached per hash; a missing prefab is not cached, so it is looked up again
        /// next time.
        /// </summary>
        private static bool IsThunderbrandHash(int hash) {
            if (hash == 0) return false;
            bool result;
            if (thunderbrandHash.TryGetValue(hash, out result)) return result;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab == null) return false;
            result = prefab.name.EndsWith("_Thunderbrand");
            thunderbrandHash[hash] = result;
            return result;
        }

        /// <summary>
        /// No zero check here; callers test for 0 first. A hash counts as a shield only if its
        /// prefab's ItemDrop shared data has item type Shield.
        /// </summary>
        private static bool IsShieldHash(int hash) {
            bool result;
            if (shieldHash.TryGetValue(hash, out result)) return result;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab == null) return false;
            var drop = prefab.GetComponent<ItemDrop>();
            result = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            shieldHash[hash] = result;
            return result;
        }

        /// <summary>
        /// Nulls are cached too, so a missing field is resolved by reflection only once and logged
        /// once.
        /// </summary>
        private static FieldInfo Field(string name) {
            FieldInfo field;
            if (fields.TryGetValue(name, out field)) return field;
            field = AccessTools.Field(typeof(VisEquipment), name);
            fields[name] = field;
            if (field == null && fieldMissingLogged.Add(name)) {
                Plugin.Log.LogInfo("[Gear] this game version's VisEquipment has no field " + name + "; that part is skipped");
            }
            return field;
        }

        /// <summary>
        /// Returns 0 for a missing field or a non-int value, which callers treat as an empty slot.
        /// </summary>
        private static int Hash(VisEquipment vis, string name) {
            FieldInfo field = Field(name);
            if (field == null) return 0;
            object value = field.GetValue(vis);
            if (!(value is int)) return 0;
            return (int)value;
        }

        /// <summary>
        /// The instance field may hold one GameObject or a collection; items in a collection that
        /// are not GameObjects are skipped.
        /// </summary>
        private static void Dress(VisEquipment vis, Worn w, Slot slot) {
            int hash = Hash(vis, slot.HashField);
            if (hash == 0 || ObjectDB.instance == null) return;
            if (slot.Kind == Kind.Shield && !IsShieldHash(hash)) return;
            if (ObjectDB.instance.GetItemPrefab(hash) == null) return;
            FieldInfo field = Field(slot.InstanceField);
            if (field == null) return;
            object value = field.GetValue(vis);
            var go = value as GameObject;
            if (go != null) {
                DressOne(w, go, slot);
                return;
            }
            var many = value as IEnumerable;
            if (many != null) {
                foreach (object item in many) {
                    var one = item as GameObject;
                    if (one != null) DressOne(w, one, slot);
                }
            }
        }

        /// <summary>
        /// Done.Add comes first, so an object stays marked even when cracks are off or no crack map
        /// exists. It is not retried until Restore clears Done or the object is destroyed.
        /// Renderers, inactive ones included, have their shared materials saved before painting;
        /// ContainsKey keeps the earliest set for Restore.
        /// </summary>
        private static void DressOne(Worn w, GameObject go, Slot slot) {
            if (!w.Done.Add(go)) return;
            if (!CracksOn(slot.Kind)) return;
            CrackMap crack = CrackSource.Soft();
            if (crack == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
                if (r != null && !w.Originals.ContainsKey(r)) w.Originals[r] = r.sharedMaterials;
            }
            Paint(go.transform, slot.Kind, crack);
        }

        /// <summary>
        /// The default branch covers Armor. A missing settings group means no cracks.
        /// </summary>
        private static bool CracksOn(Kind kind) {
            switch (kind) {
                case Kind.Shield:
                    return Plugin.ShieldCrackTexture.Value;
                case Kind.Cape:
                    return Plugin.CapeSettings != null && Plugin.CapeSettings.CrackTexture.Value;
                default:
                    return Plugin.ArmorSettings != null && Plugin.ArmorSettings.CrackTexture.Value;
            }
        }

        /// <summary>
        /// Glow is half the configured intensity; for example, an intensity of 2 gives Volt.Blue at
        /// full strength. Each kind passes its own material cache and log tag.
        /// </summary>
        private static void Paint(Transform root, Kind kind, CrackMap crack) {
            if (kind == Kind.Shield) {
                Color shieldGlow = Volt.Blue * (Plugin.ShieldGlowIntensity.Value * 0.5f);
                CrackPaint.Apply(root, crack, shieldCache, shieldGlow, Plugin.ShieldCrackIntensity.Value, Plugin.ShieldCrackTiles.Value, 512, "Shields");
                return;
            }
            GearGroup group = kind == Kind.Cape ? Plugin.CapeSettings : Plugin.ArmorSettings;
            if (group == null) return;
            Color glow = Volt.Blue * (group.GlowIntensity.Value * 0.5f);
            CrackPaint.Apply(root, crack, kind == Kind.Cape ? capeCache : armorCache, glow, group.CrackIntensity.Value, group.CrackTiles.Value, 512, group.Tag);
        }

        /// <summary>
        /// Destroyed renderers are skipped. Clearing Done lets the next activation repaint
        /// everything.
        /// </summary>
        private static void Restore(Worn w) {
            foreach (KeyValuePair<Renderer, Material[]> entry in w.Originals) {
                if (entry.Key != null) entry.Key.sharedMaterials = entry.Value;
            }
            w.Originals.Clear();
            w.Done.Clear();
            SkinOff(w);
            AuraOff(w);
            w.Active = false;
        }

        /// <summary>
        /// The skin is rebuilt only when there is none, the body renderer is destroyed, or its mesh
        /// has changed.
        /// </summary>
        private static void SkinUpdate(VisEquipment vis, Worn w) {
            if (!Plugin.SkinCracks.Value) {
                SkinOff(w);
                return;
            }
            SkinState skin = w.Skin;
            if (skin != null && skin.Body != null && skin.Body.sharedMesh == skin.Mesh) return;
            SkinOff(w);
            SkinOn(vis, w);
        }

        /// <summary>
        /// w.Skin is set even when no material gets a glow, so SkinUpdate does not retry every tick
        /// while the mesh stays the same.
        /// </summary>
        private static void SkinOn(VisEquipment vis, Worn w) {
            FieldInfo field = Field("m_bodyModel");
            var body = field != null ? field.GetValue(vis) as SkinnedMeshRenderer : null;
            if (body == null || body.sharedMesh == null) return;
            var skin = new SkinState { Body = body, Mesh = body.sharedMesh };
            w.Skin = skin;
            bool glowing = false;
            CrackMap crack = CrackSource.Soft();
            if (crack != null) glowing = SkinGlow(skin, crack);
            Plugin.Verbose("[Skin] cracks on the skin: " + (glowing
                ? "glow on " + skin.Mats.Count + " body material(s)"
                : "this skin material has no glow slot, nothing added (the body arcs still play)"));
        }

        /// <summary>
        /// Renderer.materials yields this renderer's own material instances, so the emission edits
        /// do not touch other bodies. A material needs an emission map slot, a main texture and a
        /// matching submesh. The readable mesh is fetched at most once per call, and only on a
        /// cache miss. Null maps are cached too, so a failed build is not repeated.
        /// </summary>
        private static bool SkinGlow(SkinState s, CrackMap crack) {
            Material[] mats = s.Body.materials;
            Mesh readable = null;
            bool readTried = false;
            Color glow = Volt.Blue * (Plugin.SkinGlowIntensity.Value * 0.5f);
            for (int i = 0; i < mats.Length; i++) {
                Material m = mats[i];
                if (m == null) continue;
                LogSkinMaterial(m, i);
                if (!m.HasProperty("_EmissionMap") || m.mainTexture == null || i >= s.Mesh.subMeshCount) continue;
                // Key is main texture id, mesh id and submesh index joined by '|', so the same
                // texture on another mesh or submesh gets its own map.
                string key = m.mainTexture.GetInstanceID() + "|" + s.Mesh.GetInstanceID() + "|" + i;
                Texture2D map;
                if (!skinCache.TryGetValue(key, out map)) {
                    if (!readTried) {
                        readTried = true;
                        readable = s.Mesh.isReadable ? s.Mesh : MeshReadback.MakeReadable(s.Mesh);
                    }
                    map = readable != null
                        ? CrackPaint.Build(m.mainTexture, readable, i, crack, glow, Plugin.SkinCrackIntensity.Value, Plugin.SkinCrackTiles.Value, 512)
                        : null;
                    skinCache[key] = map;
                }
                if (map == null) continue;
                // The four lists stay index-aligned so SkinOff can restore each material's
                // previous map, color and keyword.
                s.Mats.Add(m);
                s.OldMap.Add(m.GetTexture("_EmissionMap"));
                // Black is recorded when there is no emission color property.
                s.OldColor.Add(m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black);
                s.OldKeyword.Add(m.IsKeywordEnabled("_EMISSION"));
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", map);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
            }
            return s.Mats.Count > 0;
        }

        /// <summary>
        /// Logs each material name and shader name pair once, with the shader's property names.
        /// </summary>
        private static void LogSkinMaterial(Material m, int index) {
            Shader shader = m.shader;
            if (shader == null || !skinLogged.Add(m.name + "|" + shader.name)) return;
            var props = new StringBuilder();
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++) {
                if (i > 0) props.Append(' ');
                props.Append(shader.GetPropertyName(i));
            }
            Plugin.Verbose("[Skin] body material " + index + " '" + m.name + "' uses shader '" + shader.name
                + "' (emission map: " + (m.HasProperty("_EmissionMap") ? "yes" : "no")
                + ", main texture: " + (m.mainTexture != null ? "yes" : "no")
                + "), properties: " + props);
        }

        /// <summary>
        /// w.Skin is cleared before restoring. The emission keyword is disabled only if it was off
        /// before, and destroyed materials are skipped.
        /// </summary>
        private static void SkinOff(Worn w) {
            SkinState skin = w.Skin;
            if (skin == null) return;
            w.Skin = null;
            for (int i = 0; i < skin.Mats.Count; i++) {
                Material m = skin.Mats[i];
                if (m == null) continue;
                m.SetTexture("_EmissionMap", skin.OldMap[i]);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", skin.OldColor[i]);
                if (!skin.OldKeyword[i]) m.DisableKeyword("_EMISSION");
            }
        }

        /// <summary>
        /// Back is true only for the left-back shield. Kind picks the settings group and cache;
        /// Armor and Cape slots are never sized.
        /// </summary>
        private static readonly Slot[] Slots = new Slot[] {
            new Slot("m_currentLeftItemHash", "m_leftItemInstance", Kind.Shield, false),
            new Slot("m_currentLeftBackItemHash", "m_leftBackItemInstance", Kind.Shield, true),
            new Slot("m_currentHelmetItemHash", "m_helmetItemInstance", Kind.Armor, false),
            new Slot("m_currentChestItemHash", "m_chestItemInstances", Kind.Armor, false),
            new Slot("m_currentLegItemHash", "m_legItemInstances", Kind.Armor, false),
            new Slot("m_currentShoulderItemHash", "m_shoulderItemInstances", Kind.Cape, false),
        };

        private static readonly Dictionary<Player, Worn> worn = new Dictionary<Player, Worn>();
        private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        private static readonly HashSet<string> fieldMissingLogged = new HashSet<string>();
        private static readonly Dictionary<int, bool> thunderbrandHash = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> shieldHash = new Dictionary<int, bool>();
        /// <summary>
        /// One painted-material cache per kind, handed to CrackPaint.Apply.
        /// </summary>
        private static readonly Dictionary<string, Material> shieldCache = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material> armorCache = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material> capeCache = new Dictionary<string, Material>();
        /// <summary>
        /// Generated skin emission maps by texture, mesh and submesh key; null entries record
        /// failed builds.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> skinCache = new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> skinLogged = new HashSet<string>();
        private static readonly List<Player> gone = new List<Player>();

        private sealed class Slot {
            public readonly string HashField;
            public readonly string InstanceField;
            public readonly Kind Kind;
            public readonly bool Back;

            public Slot(string hashField, string instanceField, Kind kind, bool back) {
                HashField = hashField;
                InstanceField = instanceField;
                Kind = kind;
                Back = back;
            }
        }

        /// <summary>
        /// Body and Mesh detect a mesh swap. The four lists are parallel, one entry per glowing
        /// material.
        /// </summary>
        private sealed class SkinState {
            public SkinnedMeshRenderer Body;
            public Mesh Mesh;
            public readonly List<Material> Mats = new List<Material>();
            public readonly List<Texture> OldMap = new List<Texture>();
            public readonly List<Color> OldColor = new List<Color>();
            public readonly List<bool> OldKeyword = new List<bool>();
        }

        /// <summary>
        /// Born is fixed when the record is made and gates the first flare. Done holds objects
        /// painted in the current activation; Originals maps renderers to their pre-paint shared
        /// materials.
        /// </summary>
        private sealed class Worn {
            public bool Active;
            public SkinState Skin;
            public ThunderbrandAura Aura;
            public readonly float Born = Time.time;
            public float LastFlare = -10f;
            public readonly HashSet<GameObject> Done = new HashSet<GameObject>();
            public readonly Dictionary<Renderer, Material[]> Originals = new Dictionary<Renderer, Material[]>();
        }

        private enum Kind {
            Shield = 0,
            Armor = 1,
            Cape = 2,
        }
    }

    /// <summary>
    /// The body aura that follows its parent player. It adds arcs, looping world-space sparks and
    /// an optional flickering point light, all wound down by End.
    /// </summary>
    public class ThunderbrandAura : MonoBehaviour {
        private ArcEmitter emitter;
        private ParticleSystem sparks;
        private Light glow;
        private Character owner;
        private float seed;
        private float born;
        private float baseLight;
        private float endedAt = -1f;
        private int baseCount = 3;

        /// <summary>
        /// Parented with worldPositionStays false and then zeroed, so it sits at the player's
        /// origin and moves with them. Returns null when Volt is not ready.
        /// </summary>
        internal static ThunderbrandAura Create(Transform player) {
            if (player == null || !Volt.Ready) return null;
            var go = new GameObject("ThunderbrandAura");
            go.transform.SetParent(player, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            return go.AddComponent<ThunderbrandAura>();
        }

        /// <summary>
        /// The random seed offsets the Perlin flicker, so several auras do not pulse in step. The
        /// arc count is clamped to 1..8.
        /// </summary>
        private void Awake() {
            seed = UnityEngine.Random.value * 100f;
            born = Time.time;
            owner = GetComponentInParent<Character>();
            baseCount = Mathf.Clamp(Plugin.BodyArcCount.Value, 1, 8);

            emitter = gameObject.AddComponent<ArcEmitter>();
            emitter.Picker = PickArc;
            emitter.Count = baseCount;
            emitter.Segments = 6;
            emitter.Interval = 0.1f;
            emitter.Chance = 0.6f;
            emitter.Width = 0.012f;
            emitter.Jitter = 0.22f;

            // World simulation space leaves sparks behind a moving player. The box, 0.55 by 1.6 by
            // 0.4 centred 0.9 up, spans roughly a standing body.
            sparks = Volt.NewSystem(transform, "AuraSparks", false);
            if (sparks != null) {
                sparks.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                var main = sparks.main;
                main.loop = true;
                main.duration = 1f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.1f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                main.gravityModifier = 0.1f;
                main.maxParticles = 120;
                var emission = sparks.emission;
                emission.enabled = true;
                emission.rateOverTime = 14f;
                var shape = sparks.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(0.55f, 1.6f, 0.4f);
                var col = sparks.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(Volt.SparkGradient());
                var size = sparks.sizeOverLifetime;
                size.enabled = true;
                // Each spark shrinks linearly from full size to zero over its lifetime.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
                sparks.Play();
            }

            // Both settings are floored at 0. The light exists only when their product is
            // positive, and it starts dark so Update can fade it in.
            baseLight = Mathf.Max(0f, Plugin.BodyLight.Value) * Mathf.Max(0f, Plugin.LightMultiplier.Value);
            if (baseLight > 0f) {
                var lgo = new GameObject("AuraLight");
                lgo.transform.SetParent(transform, false);
                lgo.transform.localPosition = new Vector3(0f, 1.1f, 0f);
                glow = lgo.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = Volt.LightColor;
                glow.range = 4f;
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// The start point lies on a ring of radius 0.3 at a random height of 0.1 to 1.75 in local
        /// space. The end point is 0.25 to 0.6 away in a random direction; one arc in five is
        /// stretched 1.8 times, up to 1.08. Always returns true.
        /// </summary>
        private bool PickArc(out Vector3 from, out Vector3 to) {
            float height = UnityEngine.Random.Range(0.1f, 1.75f);
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 node = new Vector3(Mathf.Cos(a) * 0.3f, height, Mathf.Sin(a) * 0.3f);
            float reach = UnityEngine.Random.Range(0.25f, 0.6f);
            if (UnityEngine.Random.value < 0.2f) reach *= 1.8f; // a rare long one off a limb
            from = transform.TransformPoint(node);
            to = transform.TransformPoint(node + UnityEngine.Random.onUnitSphere * reach);
            return true;
        }

        /// <summary>
        /// While attacking, two arcs are added; for example, a base of 3 becomes 5. Once End has
        /// run the count is left as is.
        /// </summary>
        private void Update() {
            float t = Time.time;
            bool ending = endedAt >= 0f;

            if (emitter != null && !ending) {
                bool attacking = owner != null && owner.InAttack();
                emitter.Count = baseCount + (attacking ? 2 : 0);
            }

            if (glow != null) {
                // Ramps over 0.4 s in each direction; for example, 0.2 s after creation fade is
                // 0.5, and 0.1 s after End it is 0.75.
                float fade = ending
                    ? Mathf.Clamp01(1f - (t - endedAt) / 0.4f)
                    : Mathf.Clamp01((t - born) / 0.4f);
                // Perlin noise of about 0 to 1 gives an intensity multiplier of about 0.5 to 1.4
                // of baseLight.
                float flicker = Mathf.PerlinNoise(seed, t * 16f);
                glow.intensity = baseLight * fade * (0.5f + 0.9f * flicker);
            }
        }

        /// <summary>
        /// Repeat calls do nothing. Emission stops at once, and destruction after 1.5 s outlasts
        /// the 0.4 s light fade and the longest 0.5 s spark.
        /// </summary>
        internal void End() {
            if (endedAt >= 0f) return;
            endedAt = Time.time;
            if (emitter != null) emitter.Active = false;
            if (sparks != null) {
                var emission = sparks.emission;
                emission.enabled = false;
            }
            UnityEngine.Object.Destroy(gameObject, 1.5f);
        }
    }
}
