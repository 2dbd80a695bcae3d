// Stand-in for the game (assembly_valheim): the vanilla content set (items, stations, effects, recipes, words) built in code.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimStandIn
{
    /// <summary>Removes an effect object a while after it wakes (the game's effects clean up after themselves).</summary>
    public class EffectTimeout : MonoBehaviour
    {
        public float m_timeout = 2f;
        void Awake() { Object.Destroy(gameObject, m_timeout); }
    }

    /// <summary>The game's prefabs, kept under one inactive container in DontDestroyOnLoad so they never wake.</summary>
    public static class Content
    {
        public static GameObject Root { get; private set; }
        /// <summary>Every prefab in making order (items, stations, effects).</summary>
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>The item prefabs (those with an ItemDrop), for ObjectDB.m_items.</summary>
        public static readonly List<GameObject> Items = new List<GameObject>();
        public static readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>Localization words: token without '$' to text.</summary>
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
        static readonly Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();

        [Flags]
        enum Look { None = 0, TwoParts = 1, NonReadable = 2, Separate = 4, Flipped = 8 }

        static readonly Color WoodC = new Color(0.45f, 0.3f, 0.15f), BronzeC = new Color(0.8f, 0.5f, 0.2f),
            IronC = new Color(0.45f, 0.45f, 0.5f), SilverC = new Color(0.8f, 0.85f, 0.9f), BoneC = new Color(0.9f, 0.88f, 0.75f),
            FlametalC = new Color(0.9f, 0.35f, 0.1f), DarkC = new Color(0.2f, 0.2f, 0.25f);

        public static GameObject Get(string name)
        {
            if (Root == null || string.IsNullOrEmpty(name)) return null;
            return byName.TryGetValue(name, out GameObject g) && g != null ? g : null;
        }

        /// <summary>Builds the content once (again after the engine was reset).</summary>
        public static void Build()
        {
            if (Root != null) return;
            Prefabs.Clear(); Items.Clear(); Recipes.Clear(); Words.Clear(); byName.Clear();
            Root = new GameObject("_GamePrefabs");
            Root.SetActive(false);
            Object.DontDestroyOnLoad(Root);

            Effects();
            GameObject forge = Station("forge", "$piece_forge", "Forge", IronC);
            GameObject bench = Station("piece_workbench", "$piece_workbench", "Workbench", WoodC);
            GameObject black = Station("blackforge", "$piece_blackforge", "Black Forge", DarkC);

            ItemDrop wood = Material("Wood", "$item_wood", "Wood", WoodC);
            ItemDrop bronze = Material("Bronze", "$item_bronze", "Bronze", BronzeC);
            ItemDrop iron = Material("Iron", "$item_iron", "Iron", IronC);
            ItemDrop silver = Material("Silver", "$item_silver", "Silver", SilverC);
            ItemDrop flametal = Material("Flametal", "$item_flametal", "Flametal", FlametalC);
            ItemDrop bone = Material("BoneFragments", "$item_bonefragments", "Bone Fragments", BoneC);
            Material("Thunderstone", "$item_thunderstone", "Thunder Stone", new Color(0.3f, 0.5f, 1f));
            Item("TrophyEikthyr", "$item_trophy_eikthyr", "Eikthyr Trophy", ItemDrop.ItemData.ItemType.Trophy, new Color(0.4f, 0.4f, 0.6f));

            const ItemDrop.ItemData.AnimationState One = ItemDrop.ItemData.AnimationState.OneHanded;
            const ItemDrop.ItemData.AnimationState Two = ItemDrop.ItemData.AnimationState.TwoHandedClub;
            const Skills.SkillType Clubs = Skills.SkillType.Clubs;
            // One-handed maces: handle 0.55 m, swing and the mace secondary.
            Recipe(Weapon("Club", "Club", false, One, Clubs, 0.55f, 0.3f, 0.07f, 8, WoodC, 12, 0, 0, "swing_mace", "mace_secondary", Look.None),
                   bench, 1, Req(wood, 6, 3));
            Recipe(Weapon("MaceBronze", "Bronze Mace", false, One, Clubs, 0.55f, 0.2f, 0.09f, 8, BronzeC, 35, 0, 0, "swing_mace", "mace_secondary", Look.TwoParts),
                   forge, 1, Req(bronze, 8, 4), Req(wood, 4, 0));
            Recipe(Weapon("MaceIron", "Iron Mace", false, One, Clubs, 0.6f, 0.22f, 0.1f, 8, IronC, 55, 0, 0, "swing_mace", "mace_secondary", Look.TwoParts | Look.NonReadable),
                   forge, 2, Req(iron, 20, 10), Req(wood, 4, 0));
            Recipe(Weapon("MaceSilver", "Silver Mace", false, One, Clubs, 0.6f, 0.24f, 0.1f, 6, SilverC, 75, 0, 0, "swing_mace", "mace_secondary", Look.NonReadable),
                   forge, 3, Req(silver, 20, 10), Req(wood, 4, 0));
            // Handle and head as two separate meshes; no recipe (only found, never forged).
            Weapon("MaceNeedle", "Spiked Mace", false, One, Clubs, 0.6f, 0.25f, 0.11f, 4, DarkC, 90, 20, 0, "swing_mace", "mace_secondary", Look.Separate);
            // Sledges. The Flametal one's secondary is the ground slam; the antler sledge's main
            // attack is that same slam; the demolisher is held like an axe.
            Recipe(Weapon("SledgeStagbreaker", "Antler Sledge", true, Two, Clubs, 1.1f, 0.3f, 0.14f, 6, BoneC, 20, 0, 0, "sledge_slam", "", Look.None),
                   bench, 2, Req(wood, 20, 10), Req(bone, 5, 2));
            Recipe(Weapon("SledgeIron", "Iron Sledge", true, Two, Clubs, 1.2f, 0.35f, 0.16f, 4, IronC, 90, 0, 0, "swing_sledge", "", Look.TwoParts | Look.NonReadable),
                   forge, 3, Req(iron, 30, 15), Req(wood, 4, 0));
            Recipe(Weapon("SledgeDemolisher", "Demolisher", true, ItemDrop.ItemData.AnimationState.TwoHandedAxe, Clubs, 1.2f, 0.4f, 0.18f, 8, DarkC, 130, 0, 0, "swing_demolisher", "", Look.None),
                   black, 1, Req(iron, 20, 10), Req(silver, 10, 5));
            GameObject slamAoe = Get("sledge_slam_aoe");
            ItemDrop flame = Weapon("SledgeFlametal", "Flametal Sledgehammer", true, Two, Clubs, 1.25f, 0.45f, 0.2f, 6, FlametalC, 160, 0, 0, "swing_sledge", "sledge_slam", Look.TwoParts | Look.NonReadable);
            flame.m_itemData.m_shared.m_secondaryAttack.m_spawnOnTrigger = slamAoe;
            flame.m_itemData.m_shared.m_secondaryAttack.m_triggerEffect = Effect1(Get("fx_sledge_slam"));
            flame.m_itemData.m_shared.m_secondaryAttack.m_attackRange = 3f;
            flame.m_itemData.m_shared.m_secondaryAttack.m_attackAngle = 360f;
            Recipe(flame, black, 3, Req(flametal, 30, 15), Req(wood, 10, 0));
            // A mace not on the plug-in's list, one that already deals lightning, and another mod's
            // club-skill weapon (head at the low end of a turned model; its secondary fires a projectile).
            Recipe(Weapon("MaceBone", "Bone Mace", false, One, Clubs, 0.5f, 0.2f, 0.08f, 6, BoneC, 30, 0, 0, "swing_mace", "mace_secondary", Look.None),
                   bench, 2, Req(bone, 10, 5), Req(wood, 2, 0));
            // A mace only monsters carry (no recipe), named in lower case like the vanilla Iron Mace.
            Weapon("MaceIron_Rusty", "iron mace", false, One, Clubs, 0.6f, 0.22f, 0.1f, 8, IronC, 40, 0, 0, "swing_mace", "mace_secondary", Look.None);
            Recipe(Weapon("MaceStormcaller", "Storm Mace", false, One, Clubs, 0.6f, 0.22f, 0.1f, 8, new Color(0.3f, 0.4f, 0.9f), 60, 0, 20, "swing_mace", "mace_secondary", Look.TwoParts),
                   forge, 4, Req(iron, 10, 5), Req(silver, 10, 5));
            ItemDrop rune = Weapon("RuneHammer", "Rune Hammer", false, One, Clubs, 0.5f, 0.18f, 0.1f, 4, new Color(0.3f, 0.6f, 0.5f), 70, 0, 0, "swing_mace", "rune_throw", Look.Flipped);
            rune.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile = Get("rune_bolt");
            Recipe(rune, forge, 2, Req(iron, 10, 5), Req(bone, 4, 2));
            // A sword, which is no club: nothing the plug-in clones.
            Recipe(Weapon("SwordIron", "Iron Sword", false, One, Skills.SkillType.Swords, 0.2f, 0.75f, 0.03f, 4, IronC, 0, 0, 0, "swing_sword", "sword_secondary", Look.None, 55f),
                   forge, 2, Req(iron, 20, 10), Req(wood, 2, 0));

            // Shields: three round faces of different sizes (Silver 0.6 m, Wood 0.7 m, Banded 0.8 m) and a tall one.
            Recipe(Shield("ShieldSilver", "Silver Shield", 0.6f, 0.6f, true, SilverC, 60, false), forge, 3, Req(silver, 8, 4), Req(wood, 10, 0));
            Recipe(Shield("ShieldBanded", "Banded Shield", 0.8f, 0.8f, true, IronC, 40, true), forge, 2, Req(iron, 8, 4), Req(wood, 10, 0));
            Recipe(Shield("ShieldWood", "Wood Shield", 0.7f, 0.7f, true, WoodC, 20, false), bench, 1, Req(wood, 10, 5));
            Recipe(Shield("ShieldTower", "Tower Shield", 0.6f, 1.2f, false, BronzeC, 50, false), forge, 1, Req(bronze, 10, 5), Req(wood, 10, 0));

            // Armour and a cape.
            Recipe(Wearable("HelmetBronze", "Bronze Helmet", ItemDrop.ItemData.ItemType.Helmet, BronzeC, false), forge, 1, Req(bronze, 5, 3));
            Recipe(Wearable("ArmorBronzeChest", "Bronze Plate Cuirass", ItemDrop.ItemData.ItemType.Chest, BronzeC, true), forge, 1, Req(bronze, 5, 3));
            Recipe(Wearable("ArmorBronzeLegs", "Bronze Plate Greaves", ItemDrop.ItemData.ItemType.Legs, BronzeC, false), forge, 1, Req(bronze, 5, 3));
            Recipe(Wearable("CapeDeerHide", "Deer Hide Cape", ItemDrop.ItemData.ItemType.Shoulder, new Color(0.6f, 0.45f, 0.3f), false), bench, 1, Req(wood, 4, 2));

            // The torch here costs one wood only, while the game's own torch recipe also asks for
            // resin.
            Recipe(Torch(), null, 1, Req(wood, 1, 0));
        }

        // ------------------------------------------------------------------ helpers

        static GameObject New(string name, Transform parent)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent != null ? parent : Root.transform, false);
            return g;
        }

        static GameObject NewPrefab(string name)
        {
            GameObject g = New(name, null);
            Prefabs.Add(g);
            byName[name] = g;
            return g;
        }

        static void Word(string token, string text) { Words[token.TrimStart('$')] = text; }

        static void Model(GameObject g, Mesh mesh, params Material[] mats)
        {
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        static Material ParticleMaterial(string name, Color c)
        {
            Material m = new Material(Shader.Find("Particles/Standard Unlit"));
            m.name = name;
            m.SetTexture("_MainTex", Art.Flat(name + "_tex", c, 16));
            m.SetColor("_Color", c);
            return m;
        }

        static ParticleSystem Particles(Transform parent, string name, Color c, int count, float life, bool loop)
        {
            ParticleSystem ps = New(name, parent).AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = loop;
            main.duration = loop ? 1f : life;
            main.startLifetime = life;
            main.startSpeed = 1.5f;
            main.startSize = 0.08f;
            main.maxParticles = Mathf.Max(count, 10);
            main.playOnAwake = true;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = loop ? (float)count : 0f;
            if (!loop) em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)count) });
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = ParticleMaterial(name + "_mat", c);
            return ps;
        }

        static Light Lamp(Transform parent, Color c, float intensity, float range)
        {
            Light l = New("Point light", parent).AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            return l;
        }

        static EffectList Effect1(GameObject prefab)
        {
            EffectList list = new EffectList();
            list.m_effectPrefabs = prefab == null ? new EffectList.EffectData[0]
                : new EffectList.EffectData[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } };
            return list;
        }

        static Piece.Requirement Req(ItemDrop item, int amount, int perLevel)
        {
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };
        }

        static void Recipe(ItemDrop item, GameObject station, int level, params Piece.Requirement[] reqs)
        {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item.gameObject.name;
            r.m_item = item;
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            r.m_repairStation = r.m_craftingStation;
            r.m_minStationLevel = level;
            r.m_resources = reqs;
            Recipes.Add(r);
        }

        // ------------------------------------------------------------------ effects and stations

        static GameObject Effect(string name, Color c, int count, float life, bool light)
        {
            GameObject g = NewPrefab(name);
            g.AddComponent<EffectTimeout>().m_timeout = life + 0.5f;
            Particles(g.transform, "particles", c, count, life, false);
            if (light) Lamp(g.transform, c, 2f, 4f);
            return g;
        }

        static void Effects()
        {
            Effect("fx_hit_blunt", new Color(1f, 0.9f, 0.7f), 12, 0.4f, false);
            Effect("fx_hit_terrain", new Color(0.5f, 0.4f, 0.3f), 16, 0.6f, false);
            Effect("fx_block", new Color(1f, 1f, 0.8f), 10, 0.3f, false);
            Effect("fx_swing", Color.white, 4, 0.2f, false);
            Effect("fx_sledge_slam", new Color(1f, 0.6f, 0.2f), 40, 0.8f, true);
            Effect("fx_rune_hit", new Color(0.3f, 1f, 0.8f), 14, 0.4f, false);
            Effect("fx_rune_burst", new Color(0.3f, 1f, 0.8f), 30, 0.7f, true);
            // Eikthyr's stomp: dust, a flash and an area of damage (switched off by whoever borrows it).
            GameObject stomp = Effect("fx_eikthyr_stomp", new Color(0.6f, 0.7f, 1f), 50, 1f, true);
            New("aoe", stomp.transform).AddComponent<Aoe>();
            // What the Flametal sledge's slam leaves on the ground: an area of damage with dust.
            GameObject slam = Effect("sledge_slam_aoe", new Color(0.7f, 0.5f, 0.3f), 30, 0.6f, false);
            slam.AddComponent<Aoe>();
            // The rune hammer's bolt.
            GameObject bolt = NewPrefab("rune_bolt");
            bolt.AddComponent<EffectTimeout>().m_timeout = 5f;
            Particles(bolt.transform, "trail", new Color(0.3f, 1f, 0.8f), 20, 0.3f, true);
            Projectile p = bolt.AddComponent<Projectile>();
            p.m_hitEffects = Effect1(Get("fx_rune_hit"));
            p.m_spawnOnHitEffects = Effect1(Get("fx_rune_burst"));
            p.m_spawnOnHit = Get("sledge_slam_aoe");
        }

        static GameObject Station(string name, string token, string text, Color c)
        {
            GameObject g = NewPrefab(name);
            g.layer = LayerMask.NameToLayer("piece");
            CraftingStation s = g.AddComponent<CraftingStation>();
            s.m_name = token;
            Word(token, text);
            g.AddComponent<ZNetView>();
            BoxCollider box = g.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.5f, 0f);
            box.size = new Vector3(1.5f, 1f, 1f);
            Model(New("model", g.transform), Art.Box(name + "_mesh", new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1f)), Art.Material(name + "_mat", c));
            return g;
        }

        // ------------------------------------------------------------------ items

        /// <summary>An item prefab: ItemDrop (m_dropPrefab is the prefab itself), a collider on the
        /// "item" layer and a network view.</summary>
        static ItemDrop ItemRoot(string name, string token, string text, ItemDrop.ItemData.ItemType type, Vector3 center, Vector3 size)
        {
            GameObject g = NewPrefab(name);
            Items.Add(g);
            g.layer = LayerMask.NameToLayer("item");
            g.AddComponent<ZNetView>();
            BoxCollider box = g.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            ItemDrop drop = g.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = g;
            // Only the name, description and type are set here; the game's items also carry icons,
            // weight, durability and more shared data, which this code never sets.
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_name = token;
            sh.m_description = token + "_description";
            sh.m_itemType = type;
            Word(token, text);
            Word(token + "_description", "A " + text.ToLowerInvariant() + ".");
            return drop;
        }

        static ItemDrop Material(string name, string token, string text, Color c)
        {
            return Item(name, token, text, ItemDrop.ItemData.ItemType.Material, c);
        }

        static ItemDrop Item(string name, string token, string text, ItemDrop.ItemData.ItemType type, Color c)
        {
            ItemDrop drop = ItemRoot(name, token, text, type, new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
            Model(New("attach", drop.transform), Art.Box(name + "_mesh", new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f)), Art.Material(name + "_mat", c));
            return drop;
        }

        static Attack MakeAttack(string anim, float multiplier, float stamina, float trigger, float duration)
        {
            Attack a = new Attack();
            a.m_attackAnimation = anim;
            a.m_damageMultiplier = multiplier;
            a.m_attackStamina = stamina;
            a.m_triggerTime = trigger;
            a.m_duration = duration;
            a.m_attackRange = 1.8f;
            a.m_attackHeight = 1f;
            a.m_attackAngle = 90f;
            a.m_triggerEffect = Effect1(Get("fx_swing"));
            return a;
        }

        /// <summary>A weapon: "attach" holds the model (handle along +Y, wider head at the top, or
        /// the other way round when Flipped), "attach/equiped/trail/base" and ".../tip" mark the head.</summary>
        static ItemDrop Weapon(string name, string text, bool twoHanded, ItemDrop.ItemData.AnimationState state, Skills.SkillType skill,
                               float handle, float headLen, float headR, int sides, Color headColor,
                               float blunt, float pierce, float lightning, string primary, string secondary, Look look, float slash = 0f)
        {
            float sign = (look & Look.Flipped) != 0 ? -1f : 1f;
            float top = handle - 0.1f + headLen;
            ItemDrop drop = ItemRoot(name, "$item_" + name.ToLowerInvariant(), text,
                twoHanded ? ItemDrop.ItemData.ItemType.TwoHandedWeapon : ItemDrop.ItemData.ItemType.OneHandedWeapon,
                new Vector3(0f, sign * (top - 0.1f) * 0.5f, 0f), new Vector3(headR * 2f, top + 0.1f, headR * 2f));
            Transform attach = New("attach", drop.transform).transform;
            Transform holder = attach;
            if ((look & Look.Flipped) != 0)
            {
                holder = New("model", attach).transform;
                holder.localRotation = Quaternion.Euler(180f, 0f, 0f);
            }

            float handleR = twoHanded ? 0.03f : 0.025f;
            float headStart;
            Material wood = Art.Material(name + "_handle_mat", WoodC);
            Material head = Art.Material(name + "_head_mat", headColor);
            List<Mesh> meshes = new List<Mesh>();
            if ((look & Look.Separate) != 0)
            {
                headStart = handle - 0.1f;
                Mesh hm = new MeshBuilder().Cylinder(new Vector3(0f, -0.1f, 0f), Quaternion.identity, handleR, handle, 8,
                    Mathf.CeilToInt(handle / 0.04f), UvArea.Left, 0).Build(name + "_handle");
                Mesh km = new MeshBuilder().Cylinder(new Vector3(0f, headStart, 0f), Quaternion.Euler(0f, 45f, 0f), headR, headLen, sides,
                    Mathf.CeilToInt(headLen / 0.04f), UvArea.Right, 0).Build(name + "_head");
                Model(New("handle", holder), hm, wood);
                Model(New("head", holder), km, head);
                meshes.Add(hm); meshes.Add(km);
            }
            else
            {
                bool two = (look & Look.TwoParts) != 0;
                Mesh m = Art.Weapon(name + "_mesh", handle, handleR, headLen, headR, sides, two, out headStart);
                Material[] mats = two ? new[] { wood, head }
                    : new[] { Art.Material(name + "_mat", Art.Split(name + "_tex", WoodC, headColor)) };
                Model(holder.gameObject, m, mats);
                meshes.Add(m);
            }
            if ((look & Look.NonReadable) != 0)
            {
                foreach (Mesh m in meshes) Art.MakeNonReadable(m);
            }

            Transform trail = New("trail", New("equiped", attach).transform).transform;
            New("base", trail).transform.localPosition = new Vector3(0f, sign * headStart, 0f);
            New("tip", trail).transform.localPosition = new Vector3(0f, sign * (headStart + headLen), 0f);

            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_skillType = skill;
            sh.m_animationState = state;
            sh.m_attackForce = twoHanded ? 100f : 50f;
            sh.m_blockPower = twoHanded ? 20f : 10f;
            HitData.DamageTypes d = new HitData.DamageTypes();
            d.m_blunt = blunt; d.m_pierce = pierce; d.m_slash = slash; d.m_lightning = lightning;
            sh.m_damages = d;
            HitData.DamageTypes per = new HitData.DamageTypes();
            per.m_blunt = blunt > 0f ? 6f : 0f; per.m_slash = slash > 0f ? 6f : 0f; per.m_lightning = lightning > 0f ? 5f : 0f;
            sh.m_damagesPerLevel = per;
            sh.m_attack = MakeAttack(primary, 1f, twoHanded ? 20f : 12f, twoHanded ? 0.6f : 0.4f, twoHanded ? 1.4f : 0.9f);
            sh.m_secondaryAttack = string.IsNullOrEmpty(secondary) ? new Attack()
                : MakeAttack(secondary, twoHanded ? 1.5f : 2f, twoHanded ? 30f : 20f, twoHanded ? 0.8f : 0.6f, twoHanded ? 1.8f : 1.2f);
            sh.m_hitEffect = Effect1(Get("fx_hit_blunt"));
            sh.m_hitTerrainEffect = Effect1(Get("fx_hit_terrain"));
            sh.m_blockEffect = Effect1(Get("fx_block"));
            return drop;
        }

        /// <summary>A shield: the face is a disc (round) or a slab across X and Y, thin along Z,
        /// under "attach" and again under "attach_back" for carrying it on the back.</summary>
        static ItemDrop Shield(string name, string text, float width, float height, bool round, Color c, float blockPower, bool nonReadable)
        {
            ItemDrop drop = ItemRoot(name, "$item_" + name.ToLowerInvariant(), text, ItemDrop.ItemData.ItemType.Shield,
                Vector3.zero, new Vector3(width, height, 0.1f));
            Material mat = Art.Material(name + "_mat", Art.Split(name + "_tex", WoodC, c));
            foreach (string child in new[] { "attach", "attach_back" })
            {
                Mesh m = round
                    ? new MeshBuilder().Cylinder(new Vector3(0f, 0f, -0.025f), Quaternion.Euler(90f, 0f, 0f), width * 0.5f, 0.05f, 16, 1, UvArea.All, 0).Build(name + "_" + child + "_mesh")
                    : Art.Box(name + "_" + child + "_mesh", Vector3.zero, new Vector3(width, height, 0.05f));
                if (nonReadable) Art.MakeNonReadable(m);
                Model(New(child, drop.transform), m, mat);
            }
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_skillType = Skills.SkillType.Blocking;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.Shield;
            sh.m_blockPower = blockPower;
            sh.m_blockEffect = Effect1(Get("fx_block"));
            sh.m_hitEffect = Effect1(Get("fx_hit_blunt"));
            return drop;
        }

        /// <summary>Armour: a helmet has an "attach" box; chest, legs and cape an "attach_skin" with
        /// a skinned renderer (its mesh a box around the body part).</summary>
        static ItemDrop Wearable(string name, string text, ItemDrop.ItemData.ItemType type, Color c, bool nonReadable)
        {
            ItemDrop drop = ItemRoot(name, "$item_" + name.ToLowerInvariant(), text, type, new Vector3(0f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 0.4f));
            Material mat = Art.Material(name + "_mat", Art.Split(name + "_tex", c * 0.8f, c));
            Vector3 center, size;
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: center = new Vector3(0f, 0.12f, 0f); size = new Vector3(0.28f, 0.24f, 0.3f); break;
                case ItemDrop.ItemData.ItemType.Chest: center = new Vector3(0f, 1.3f, 0f); size = new Vector3(0.55f, 0.6f, 0.35f); break;
                case ItemDrop.ItemData.ItemType.Legs: center = new Vector3(0f, 0.5f, 0f); size = new Vector3(0.45f, 1f, 0.3f); break;
                default: center = new Vector3(0f, 1.1f, -0.2f); size = new Vector3(0.6f, 1f, 0.04f); break;
            }
            Mesh mesh = Art.Box(name + "_mesh", center, size);
            if (nonReadable) Art.MakeNonReadable(mesh);
            if (type == ItemDrop.ItemData.ItemType.Helmet)
                Model(New("attach", drop.transform), mesh, mat);
            else
            {
                SkinnedMeshRenderer skin = New("attach_skin", drop.transform).AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh;
                skin.sharedMaterials = new[] { mat };
            }
            return drop;
        }

        /// <summary>The torch: a short stick whose "attach" holds smoke and flame particle systems
        /// (the flame's renderer uses a flame material) and a light.</summary>
        static ItemDrop Torch()
        {
            ItemDrop drop = ItemRoot("Torch", "$item_torch", "Torch", ItemDrop.ItemData.ItemType.Torch, new Vector3(0f, 0.2f, 0f), new Vector3(0.1f, 0.6f, 0.1f));
            GameObject attach = New("attach", drop.transform);
            Mesh m = Art.Weapon("Torch_mesh", 0.45f, 0.02f, 0.1f, 0.035f, 8, false, out float headStart);
            Model(attach, m, Art.Material("Torch_mat", Art.Split("Torch_tex", WoodC, DarkC)));
            ParticleSystem smoke = Particles(attach.transform, "smoke", new Color(0.3f, 0.3f, 0.3f, 0.5f), 8, 1.5f, true);
            smoke.transform.localPosition = new Vector3(0f, headStart + 0.2f, 0f);
            ParticleSystem flames = Particles(attach.transform, "flames", new Color(1f, 0.6f, 0.2f), 20, 0.5f, true);
            flames.transform.localPosition = new Vector3(0f, headStart + 0.1f, 0f);
            flames.GetComponent<ParticleSystemRenderer>().sharedMaterial.name = "flame_mat";
            // A glowing core mesh inside the flame (not part of the torch's own shape).
            Model(New("flame_core", flames.transform), Art.Box("Torch_flame_core", Vector3.zero, new Vector3(0.06f, 0.12f, 0.06f)), ParticleMaterial("flame_core_mat", new Color(1f, 0.8f, 0.3f)));
            Lamp(attach.transform, new Color(1f, 0.7f, 0.4f), 1.5f, 6f).transform.localPosition = new Vector3(0f, headStart + 0.2f, 0f);
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_skillType = Skills.SkillType.Clubs;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.Torch;
            sh.m_attack = MakeAttack("swing_torch", 1f, 8f, 0.4f, 0.8f);
            HitData.DamageTypes d = new HitData.DamageTypes();
            // Only blunt damage is set for the torch here, while the game's torch also deals fire
            // damage.
            d.m_blunt = 4f;
            sh.m_damages = d;
            sh.m_hitEffect = Effect1(Get("fx_hit_blunt"));
            return drop;
        }
    }
}
