// Stand-in for the game (assembly_valheim): the world start (item database, prefab scene, ground, creatures, the local player) and its end.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimStandIn
{
    /// <summary>The host's calls: Start() makes the world (without the player), SpawnPlayer() the
    /// local player, Stop() takes it all down again.</summary>
    public static class World
    {
        /// <summary>Where the player spawns by default; the enemies stand in front of it along +Z.</summary>
        public static readonly Vector3 SpawnPoint = Vector3.zero;

        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<Character> enemies = new List<Character>();

        /// <summary>The monsters, nearest first: Grunt (0, 0, 2), Brute (1.2, 0, 2.6), Lurker (0, 0, 18).</summary>
        public static List<Character> Enemies { get { return enemies; } }
        /// <summary>The tamed animal, Goat at (-2.5, 0, 1.5).</summary>
        public static Character Tame { get; private set; }
        public static global::Player Player { get; private set; }
        public static GameObject Ground { get; private set; }
        static bool running;
        /// <summary>True from Start() to Stop() (false again if the engine was reset meanwhile).</summary>
        public static bool Running { get { return running && Ground != null; } }

        /// <summary>Makes the world: the words, the ground, the prefab scene (ZNetScene), the item
        /// database (ObjectDB, whose Awake tells the mods the prefabs are there), the enemies and the
        /// tame creature.</summary>
        public static void Start()
        {
            if (running) Stop();
            Content.Build();
            foreach (KeyValuePair<string, string> w in Content.Words) Localization.instance.AddWord(w.Key, w.Value);
            Word("$enemy_grunt", "Grunt");
            Word("$enemy_brute", "Brute");
            Word("$enemy_lurker", "Lurker");
            Word("$animal_goat", "Goat");

            // The ground: a large box on the terrain layer whose top is at y = 0.
            Ground = new GameObject("Terrain");
            Ground.layer = LayerMask.NameToLayer("terrain");
            BoxCollider box = Ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -1f, 0f);
            box.size = new Vector3(400f, 2f, 400f);
            roots.Add(Ground);
            GameObject cam = new GameObject("_GameCamera");
            cam.AddComponent<GameCamera>();
            roots.Add(cam);

            // Both made inactive and filled before they wake, as the scene would have them.
            GameObject zs = new GameObject("_NetScene");
            zs.SetActive(false);
            ZNetScene scene = zs.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(Content.Prefabs);
            roots.Add(zs);
            zs.SetActive(true);

            GameObject odb = new GameObject("_GameMain");
            odb.SetActive(false);
            ObjectDB db = odb.AddComponent<ObjectDB>();
            db.m_items.AddRange(Content.Items);
            db.m_recipes.AddRange(Content.Recipes);
            roots.Add(odb);
            odb.SetActive(true);

            enemies.Add(Creature<Humanoid>("Grunt", "$enemy_grunt", new Vector3(0f, 0f, 2f), Character.Faction.ForestMonsters, 500f, new Color(0.4f, 0.5f, 0.3f), false));
            enemies.Add(Creature<Humanoid>("Brute", "$enemy_brute", new Vector3(1.2f, 0f, 2.6f), Character.Faction.Undead, 800f, new Color(0.5f, 0.5f, 0.4f), false));
            enemies.Add(Creature<Character>("Lurker", "$enemy_lurker", new Vector3(0f, 0f, 18f), Character.Faction.ForestMonsters, 300f, new Color(0.3f, 0.3f, 0.5f), false));
            Tame = Creature<Character>("Goat", "$animal_goat", new Vector3(-2.5f, 0f, 1.5f), Character.Faction.AnimalsVeg, 200f, new Color(0.8f, 0.75f, 0.6f), true);
            running = true;
        }

        /// <summary>Makes the local player at `pos`, facing +Z, and spawns it (Player.OnSpawned).</summary>
        public static global::Player SpawnPlayer(Vector3 pos)
        {
            if (!Running) Start();
            if (Player != null) return Player;
            global::Player p = MakePlayer("Player", pos);
            Player = p;
            p.OnSpawned();
            return p;
        }

        /// <summary>A player body (not spawned, not the local one) at `pos`, facing +Z: rigidbody,
        /// capsule on "character", network view, animation sync, an animator with the game's
        /// parameters, joints for the equipment and a skinned body (m_bodyModel). Taken down by Stop().</summary>
        public static global::Player MakePlayer(string name, Vector3 pos)
        {
            GameObject go = Body(name, pos, Quaternion.identity, 0.35f, 10f);

            // The model: an animator, a skeleton with the joints items hang on, and the skinned body.
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            Animator anim = visual.AddComponent<Animator>();
            anim.parameters = Parameters();
            Transform hips = Joint(visual.transform, "Hips", new Vector3(0f, 1f, 0f), 0f);
            Transform chest = Joint(hips, "Spine2", new Vector3(0f, 0.4f, 0f), 0f);
            Transform head = Joint(chest, "Head", new Vector3(0f, 0.3f, 0f), 0f);
            VisEquipment vis = go.AddComponent<VisEquipment>();
            // The right hand holds its weapon tipped 60 degrees forward, as at the end of a swing, so a
            // sledge's head comes down within two metres of the ground.
            vis.m_rightHand = Joint(chest, "RightHand_Attach", new Vector3(0.35f, -0.4f, 0.25f), 0f);
            vis.m_rightHand.localRotation = Quaternion.Euler(60f, 0f, 0f);
            vis.m_leftHand = Joint(chest, "LeftHand_Attach", new Vector3(-0.35f, -0.4f, 0.25f), 0f);
            vis.m_backShield = Joint(chest, "BackShield_attach", new Vector3(0f, -0.2f, -0.3f), 180f);
            vis.m_backMelee = Joint(chest, "BackOneHanded_attach", new Vector3(0.15f, -0.1f, -0.3f), 180f);
            vis.m_backTwohandedMelee = Joint(chest, "BackTwohanded_attach", new Vector3(-0.15f, -0.1f, -0.3f), 180f);
            vis.m_helmet = Joint(head, "Helmet_attach", Vector3.zero, 0f);

            GameObject body = new GameObject("body");
            body.transform.SetParent(visual.transform, false);
            SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Art.Box("body_mesh", new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.3f));
            Material mat = Art.Material("player_skin", new Color(0.85f, 0.7f, 0.6f));
            mat.SetColor("_EmissionColor", Color.black);
            skin.sharedMaterials = new[] { mat };
            skin.bones = new[] { hips, chest, head, vis.m_rightHand, vis.m_leftHand };
            skin.rootBone = hips;
            vis.m_bodyModel = skin;

            global::Player p = go.AddComponent<global::Player>();
            p.m_name = name;
            p.m_faction = Character.Faction.Players;
            go.SetActive(true);
            return p;
        }

        /// <summary>Takes the world down at once (the prefabs stay, as the game keeps them loaded).</summary>
        public static void Stop()
        {
            for (int i = roots.Count - 1; i >= 0; i--)
                if (roots[i] != null) Object.DestroyImmediate(roots[i]);
            roots.Clear();
            enemies.Clear();
            Tame = null;
            Player = null;
            Ground = null;
            running = false;
        }

        // ------------------------------------------------------------------ helpers

        static void Word(string token, string text)
        {
            Content.Words[token.TrimStart('$')] = text;
            Localization.instance.AddWord(token.TrimStart('$'), text);
        }

        /// <summary>An inactive character body: rigidbody, capsule on the "character" layer, network
        /// view and animation sync.</summary>
        static GameObject Body(string name, Vector3 pos, Quaternion rot, float radius, float mass)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = pos;
            go.transform.rotation = rot;
            go.AddComponent<Rigidbody>().mass = mass;
            CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
            cap.center = new Vector3(0f, 0.9f, 0f);
            cap.radius = radius;
            cap.height = 1.8f;
            cap.direction = 1;
            go.AddComponent<ZNetView>();
            go.AddComponent<ZSyncAnimation>();
            roots.Add(go);
            return go;
        }

        static T Creature<T>(string name, string token, Vector3 pos, Character.Faction faction, float health, Color color, bool tamed) where T : Character
        {
            Vector3 look = SpawnPoint - pos;
            look.y = 0f;
            GameObject go = Body(name, pos, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity, 0.4f, health / 40f);
            GameObject model = new GameObject("Visual");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Art.Box(name + "_mesh", new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 1.8f, 0.5f));
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { Art.Material(name + "_mat", color) };
            T c = go.AddComponent<T>();
            c.m_name = token;
            c.m_faction = faction;
            c.m_maxHealth = health;
            c.m_health = health;
            c.m_tamed = tamed;
            go.SetActive(true);
            return c;
        }

        static Transform Joint(Transform parent, string name, Vector3 local, float yaw)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = local;
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return g.transform;
        }

        /// <summary>The player animator's parameters: the attack and emote triggers the game uses
        /// (the weapons' attack animations, "spear_throw", "emote_*"), plus movement values.</summary>
        static AnimatorControllerParameter[] Parameters()
        {
            List<AnimatorControllerParameter> list = new List<AnimatorControllerParameter>();
            string[] triggers =
            {
                "attack", "swing_mace", "mace_secondary", "swing_sledge", "sledge_slam", "swing_demolisher", "rune_throw",
                "swing_sword", "sword_secondary", "swing_torch", "spear_throw", "jump", "stagger", "block_hit", "equip_hip",
                "emote_point", "emote_wave", "emote_challenge", "emote_cheer", "emote_comfort", "emote_flex", "emote_stop",
            };
            foreach (string t in triggers) list.Add(Param(t, AnimatorControllerParameterType.Trigger));
            foreach (string b in new[] { "blocking", "onGround", "inWater", "crouching", "encumbered", "attach" })
                list.Add(Param(b, AnimatorControllerParameterType.Bool));
            foreach (string f in new[] { "forward_speed", "sideway_speed", "turn_speed", "anim_speed" })
                list.Add(Param(f, AnimatorControllerParameterType.Float));
            foreach (string i in new[] { "statei", "emote", "right_item", "left_item" })
                list.Add(Param(i, AnimatorControllerParameterType.Int));
            return list.ToArray();
        }

        static AnimatorControllerParameter Param(string name, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = new AnimatorControllerParameter();
            p.name = name;
            p.type = type;
            return p;
        }
    }
}
