// The example host: plays BepInEx's loader, the game's start and frames, and the player's hands for the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using MaceThunderbrand;
using UnityEngine;
using ValheimStandIn;

namespace Example
{
    public class Host
    {
        /// <summary>
        /// Replaced by the "restart" command, so keep no copy of the old player across a restart.
        /// </summary>
        public Player Player { get; private set; }
        /// <summary>
        /// Defaults to the console; assign another writer to capture everything the script prints.
        /// </summary>
        public TextWriter Out = System.Console.Out;

        /// <summary>Loads the plug-ins through the loader, starts the world and spawns the player.</summary>
        public static Host Start(string dir, string netOut = null, string netIn = null)
        {
            // Order matters: reset the engine, load the plug-ins, open the network recording,
            // start the world and spawn the player. One frame then runs so the plug-in has been
            // through a frame before the first script command.
            Engine.Reset();
            // The plug-in DLL is always taken from the host's own folder; dir only sets the game
            // root where the loader puts its config and log.
            string pluginPath = Path.Combine(AppContext.BaseDirectory, "MaceThunderbrand.dll");
            Chainloader.Start(dir, typeof(Jotunn.Main).Assembly, Assembly.LoadFrom(pluginPath));
            // Both paths stay null unless --net-out or --net-in was given.
            Recording.Start(netOut, netIn);
            World.Start();
            Host host = new Host { Player = World.SpawnPlayer(World.SpawnPoint) };
            Engine.Frame();
            return host;
        }

        public void Run(TextReader script)
        {
            string line;
            while ((line = script.ReadLine()) != null) Do(line);
        }

        public void Do(string line)
        {
            // Everything from '#' to the end of the line is a comment. For example, "wait 2 # let
            // it land" leaves the words "wait" and "2".
            int hash = line.IndexOf('#');
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank or comment-only lines are neither echoed nor run.
            if (w.Length == 0) return;
            // The echo rejoins the words with single spaces, so the output shows the command in a
            // normalized form.
            Out.WriteLine("> " + string.Join(" ", w));
            switch (w[0])
            {
                // Arguments are read by position without checks, so a command missing its argument
                // throws and ends the run.
                case "wait": Engine.Run(Num(w[1])); break;
                // The key name is matched case-insensitively against KeyCode, so "key g" presses
                // KeyCode.G.
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); Engine.Frame(); break;
                case "equip": Equip(w[1]); break;
                case "sheathe":
                    // Toggles: if either hand has a hidden item, the items are shown again;
                    // otherwise the hand items are hidden.
                    if (Player.m_hiddenRightItem != null || Player.m_hiddenLeftItem != null) Player.ShowHandItems();
                    else Player.HideHandItems();
                    Engine.Frame();
                    break;
                case "attack": Player.StartAttack(null, false); Engine.Frame(); break;
                case "secondary": Player.StartAttack(null, true); Engine.Frame(); break;
                // Only the word "on" turns blocking on; any other word turns it off.
                case "block": Player.m_blocking = w[1] == "on"; break;
                case "hit": Hit(); break;
                case "face":
                    // The target is given as world x and z. Dropping the height below makes the
                    // player turn only about the vertical axis.
                    Vector3 to = new Vector3(Num(w[1]), 0f, Num(w[2])) - Player.transform.position;
                    to.y = 0f;
                    Player.transform.rotation = Quaternion.LookRotation(to);
                    break;
                // Starts the world again and spawns a new player without reloading the plug-ins.
                case "restart": World.Start(); Player = World.SpawnPlayer(World.SpawnPoint); Engine.Frame(); break;
                case "state": State(); break;
                case "items": Items(); break;
                default: Out.WriteLine("unknown command: " + w[0]); break;
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same under any locale.
        /// </summary>
        static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Two decimals in invariant form; for example 3.14159 prints as "3.14".
        /// </summary>
        static string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }

        void Equip(string name)
        {
            // Reuses an inventory item made from the same prefab before adding one, so repeating
            // "equip" does not pile up copies.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) { Out.WriteLine("no item " + name); return; }
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab == prefab)
                                     ?? Player.GetInventory().AddItem(prefab);
            Player.EquipItem(item, true);
            Engine.Frame();
        }

        /// <summary>The nearest enemy strikes the player with a blockable blow.</summary>
        void Hit()
        {
            // Picks the nearest living enemy. Comparing squared distances gives the same order as
            // distances without a square root.
            Character enemy = World.Enemies.Where(e => e != null && !e.IsDead())
                .OrderBy(e => (e.transform.position - Player.transform.position).sqrMagnitude).FirstOrDefault();
            if (enemy == null) { Out.WriteLine("no enemy"); return; }
            HitData hit = new HitData();
            // A fixed blow of 20 blunt that can be blocked or dodged, so "block on" before "hit"
            // shows the block at work.
            hit.m_damage.m_blunt = 20f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_point = Player.GetCenterPoint();
            // Points from the enemy toward the player.
            hit.m_dir = (Player.transform.position - enemy.transform.position).normalized;
            hit.SetAttacker(enemy);
            Out.WriteLine(enemy.name + " strikes the player");
            Player.Damage(hit);
            Engine.Frame();
        }

        void State()
        {
            Out.WriteLine("time " + F(Time.time));
            Out.WriteLine("player at " + V(Player.transform.position) + " health " + F(Player.GetHealth()) + " stamina " + F(Player.GetStamina())
                          + " holding " + Name(Player.GetCurrentWeapon()));
            // The tame creature is listed after the enemies; null entries, such as a missing tame,
            // are skipped.
            foreach (Character e in World.Enemies.Concat(new[] { World.Tame }))
                if (e != null) Out.WriteLine("  " + e.name + " at " + V(e.transform.position) + " health " + F(e.GetHealth()) + (e.IsDead() ? " dead" : ""));
            ThrownThunderbrand thrown = ThrowSystem.Active;
            // The mace's private "state" field is read by reflection. "in hand yes" means the
            // player's current weapon is the thrown item itself.
            if (thrown != null) Out.WriteLine("thrown mace at " + V(thrown.transform.position) + " state " + typeof(ThrownThunderbrand)
                .GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(thrown) + " in hand " + (Player.GetCurrentWeapon() == thrown.Item ? "yes" : "no"));
            // Counts live effect objects by name and sorts them by name, so the line reads the
            // same from run to run; for example, "fx_hit x2".
            var live = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(g => g.name.StartsWith("Thunderbrand") || g.name.StartsWith("fx_") || g.name.Contains("Spark") || g.name.Contains("Arc"))
                .GroupBy(g => g.name).OrderBy(g => g.Key);
            Out.WriteLine("effects: " + string.Join(", ", live.Select(g => g.Key + " x" + g.Count())));
            StateLooks();
            StateLeap();
            StateGear();
            StateShields();
        }

        /// <summary>The held mace's glow parts, emission map, arcs, particles and light.</summary>
        void StateLooks()
        {
            // Looks for a ThunderbrandHead under the right-hand joint; with nothing in hand, or
            // another weapon, only the "no mace" line is printed.
            Transform hand = Player.GetComponent<VisEquipment>().m_rightHand;
            ThunderbrandHead head = hand != null ? hand.GetComponentInChildren<ThunderbrandHead>() : null;
            if (head == null) { Out.WriteLine("looks: no Thunderbrand mace in hand"); return; }
            foreach (MeshFilter mf in head.GetComponentsInChildren<MeshFilter>())
            {
                // Only the glow overlay meshes are inspected; the handle mesh is read from the
                // glow's parent.
                if (mf.name != "ThunderbrandHeadGlow") continue;
                Mesh m = mf.sharedMesh, handle = mf.transform.parent.GetComponent<MeshFilter>().sharedMesh;
                // Triangle counts are index counts divided by three.
                Out.WriteLine("  glow " + m.name + ": head triangles " + m.triangles.Length / 3 + ", handle triangles " + handle.triangles.Length / 3);
                Material[] mats = mf.GetComponent<MeshRenderer>().sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Texture2D map = mats[i].GetTexture("_EmissionMap") as Texture2D;
                    // A material without an emission map glows with a single colour, so only that
                    // colour is printed.
                    if (map == null) { Out.WriteLine("    material " + i + ": even tint " + mats[i].GetColor("_EmissionColor")); continue; }
                    // Rasterizes submesh i of the glow mesh at the map's own resolution.
                    // GetPixels32 and the mask both run row by row from v = 0 up, so index p names
                    // the same pixel in each, and "outside" counts lit pixels that no UV triangle
                    // covers.
                    UvPaint.Rasterize(m, i, map.width, map.height, out bool[] inHead, out _, out _, out _, out _);
                    Color32[] px = map.GetPixels32();
                    int lit = 0, outside = 0;
                    for (int p = 0; p < px.Length; p++)
                        if (px[p].r + px[p].g + px[p].b > 0) { lit++; if (!inHead[p]) outside++; }
                    Out.WriteLine("    material " + i + ": emission map " + map.width + "x" + map.height + ", lit " + lit + " (outside the head UVs " + outside + ")");
                }
            }
            // Counts only enabled line renderers named "Core".
            int arcs = head.GetComponentsInChildren<LineRenderer>().Count(l => l.enabled && l.name == "Core");
            Out.WriteLine("  arcs shown " + arcs + ", particles " + string.Join(", ", head.GetComponentsInChildren<ParticleSystem>().Select(p => p.name + " " + p.particleCount))
                          + ", light " + (head.GetComponentInChildren<Light>() is Light l ? F(l.intensity) : "none"));
        }

        /// <summary>The player's height and vertical speed.</summary>
        void StateLeap()
        {
            Rigidbody body = Player.GetComponent<Rigidbody>();
            // Reports the trail nearest the player, if any exists.
            LeapTrail trail = UnityEngine.Object.FindObjectsOfType<LeapTrail>()
                .OrderBy(t => (t.transform.position - Player.transform.position).sqrMagnitude).FirstOrDefault();
            // Vertical speed reads 0 when the player has no Rigidbody.
            Out.WriteLine("height " + F(Player.transform.position.y) + " vertical speed " + F(body != null ? body.velocity.y : 0f)
                          + (trail != null ? " trail at " + V(trail.transform.position) : ""));
        }

        static string Name(ItemDrop.ItemData item)
        {
            // Prefers the prefab name, falls back to the shared item name, and gives "nothing" for
            // an empty hand.
            return item == null ? "nothing" : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        static string Damages(HitData.DamageTypes d)
        {
            var parts = new List<string>();
            // Lists every non-zero float field. Substring(2) drops the "m_" prefix, so m_blunt =
            // 20 prints "blunt 20.00".
            foreach (FieldInfo f in typeof(HitData.DamageTypes).GetFields())
                if (f.FieldType == typeof(float) && (float)f.GetValue(d) != 0f) parts.Add(f.Name.Substring(2) + " " + F((float)f.GetValue(d)));
            return string.Join(", ", parts);
        }

        /// <summary>Per worn item, how many of its materials carry the crack emission map; the skin; the aura.</summary>
        void StateGear()
        {
            VisEquipment vis = Player.GetComponent<VisEquipment>();
            // Traverse reaches VisEquipment's private fields by name.
            var t = HarmonyLib.Traverse.Create(vis);
            foreach (string slot in new[] { "Left", "LeftBack", "Helmet", "Chest", "Leg", "Shoulder" })
            {
                int hash = t.Field("m_current" + slot + "ItemHash").GetValue<int>();
                // A hash of 0 means the slot is empty.
                if (hash == 0) continue;
                // Builds the instance field name; "LeftBack" becomes "m_leftBackItemInstance". If
                // that field is null, the plural "...Instances" field, which holds several
                // objects, is tried.
                string field = "m_" + char.ToLower(slot[0]) + slot.Substring(1) + "ItemInstance";
                object inst = t.Field(field).GetValue() ?? t.Field(field + "s").GetValue();
                // Accepts either one GameObject or a sequence of them; null gives an empty set.
                var gos = inst as GameObject != null ? new[] { (GameObject)inst } : ((IEnumerable<GameObject>)inst ?? new GameObject[0]).ToArray();
                // Includes inactive children, but only mesh and skinned-mesh renderers.
                Material[] mats = gos.Where(g => g != null).SelectMany(g => g.GetComponentsInChildren<Renderer>(true))
                    .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).SelectMany(r => r.sharedMaterials).ToArray();
                Out.WriteLine("gear " + slot + " " + ObjectDB.instance.GetItemPrefab(hash).name + ": " + mats.Count(Cracked) + "/" + mats.Length + " materials cracked");
            }
            // The skin line reports the same crack check plus each body material's emission
            // keyword and colour.
            Material[] skin = vis.m_bodyModel.sharedMaterials;
            Out.WriteLine("skin: " + skin.Count(Cracked) + "/" + skin.Length + " materials cracked, emission "
                          + string.Join(" ", skin.Select(m => (m.IsKeywordEnabled("_EMISSION") ? "on " : "off ") + m.GetColor("_EmissionColor"))));
            // Within its fade an ended aura is still there beside a new one: the one that has not ended is shown.
            ThunderbrandAura[] auras = Player.GetComponentsInChildren<ThunderbrandAura>();
            ThunderbrandAura aura = auras.FirstOrDefault(a => HarmonyLib.Traverse.Create(a).Field("endedAt").GetValue<float>() < 0f) ?? auras.FirstOrDefault();
            Light light = aura != null ? aura.GetComponentInChildren<Light>() : null;
            ParticleSystem sparks = aura != null ? aura.GetComponentInChildren<ParticleSystem>() : null;
            // The aura reads "fading" once its sparks have stopped emitting. Arcs count the
            // enabled "Arc" children directly under the aura.
            Out.WriteLine("aura: " + (aura == null ? "off" : (sparks != null && !sparks.emission.enabled ? "fading" : "on")
                          + ", arcs " + aura.transform.Cast<Transform>().Count(c => c.name == "Arc" && c.GetComponentInChildren<LineRenderer>().enabled)
                          + ", sparks " + (sparks != null ? sparks.particleCount : 0) + ", light " + (light != null ? F(light.intensity) : "none")));
        }

        static bool Cracked(Material m)
        {
            // A null material, or one without an emission map property, is never cracked.
            Texture e = m != null && m.HasProperty("_EmissionMap") ? m.GetTexture("_EmissionMap") : null;
            return e != null && e.name.EndsWith("_thunderbrand_crack");
        }

        /// <summary>The worn shield's scale and position against the player.</summary>
        void StateShields()
        {
            VisEquipment vis = Player.GetComponent<VisEquipment>();
            // Both shield slots are checked: held in the left hand and carried on the back.
            foreach (string f in new[] { "m_leftItemInstance", "m_leftBackItemInstance" })
            {
                GameObject go = HarmonyLib.Traverse.Create(vis).Field(f).GetValue<GameObject>();
                if (go == null) continue;
                Transform t = Player.transform;
                // The shield's offset from its parent joint is projected onto the player's axes.
                // "back" is the negated forward part, so a shield 0.2 behind the joint prints
                // "back 0.20".
                Vector3 d = go.transform.position - go.transform.parent.position;
                Out.WriteLine("shield " + go.name + " scale " + F(go.transform.lossyScale.x) + " at " + V(go.transform.position - t.position)
                              + " from its joint: back " + F(-Vector3.Dot(d, t.forward)) + " up " + F(Vector3.Dot(d, t.up)) + " right " + F(Vector3.Dot(d, t.right)));
            }
        }

        void Items()
        {
            // Covers every ObjectDB item whose prefab name ends in "_Thunderbrand".
            foreach (GameObject g in ObjectDB.instance.m_items.Where(g => g != null && g.name.EndsWith("_Thunderbrand")))
            {
                var sh = g.GetComponent<ItemDrop>().m_itemData.m_shared;
                Out.WriteLine(g.name + ": \"" + Localization.instance.Localize(sh.m_name) + "\" damage " + Damages(sh.m_damages)
                              + "; per level " + Damages(sh.m_damagesPerLevel));
                // Prints each recipe that makes this item. A recipe without a crafting station is
                // shown as "hand".
                foreach (Recipe r in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_item.gameObject == g))
                    Out.WriteLine("  recipe at " + (r.m_craftingStation != null ? r.m_craftingStation.name : "hand") + " level " + r.m_minStationLevel + ": "
                                  + string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + " x" + q.m_amount + " (+" + q.m_amountPerLevel + "/level)")));
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Flags take the next argument as their value; any other argument is the script path, and
        /// the last one given wins. With no script, commands are read from standard input.
        /// </summary>
        public static int Main(string[] args)
        {
            string dir = ".", script = null, netOut = null, netIn = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir") dir = args[++i];
                else if (args[i] == "--net-out") netOut = args[++i];
                else if (args[i] == "--net-in") netIn = args[++i];
                else script = args[i];
            }
            Host host = Host.Start(dir, netOut, netIn);
            // When no script path is given, the using block disposes Console.In at the end.
            using (TextReader reader = script != null ? new StreamReader(script) : System.Console.In) host.Run(reader);
            // Always returns 0, whatever the script did.
            return 0;
        }
    }
}
