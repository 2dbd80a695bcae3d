/*
 * Drives a shared running game with text commands and checks how worn gear, the body skin and an
 * aura child react when the Thunderbrand mace is equipped, swapped for the plain iron mace,
 * sheathed, or limited by plugin switches. Slot renderers are read out of VisEquipment's private
 * fields by reflection. A renderer counts as cracked by its emission map's name suffix and the
 * emission keyword. Every test ends in a finally block that unequips everything and runs the
 * engine on, and settings a test changes are set back there, because the player and plugin are
 * shared.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MaceThunderbrand.Tests
{
    /// <summary>
    /// xUnit runs classes in one collection one after another and hands them the same GameFixture,
    /// so each test must leave the game as it found it.
    /// </summary>
    [Collection("game")]
    public class GearTests
    {
        private readonly GameFixture game;
        public GearTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Cape and shield show in the "shoulder" and "left" slots, so these five pieces are
        /// expected to give exactly five renderers.
        /// </summary>
        static readonly string[] Worn = { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "ShieldSilver" };

        Player P => game.Host.Player;
        VisEquipment Vis => P.GetComponent<VisEquipment>();

        void Do(params string[] lines) { foreach (string l in lines) game.Host.Do(l); }

        /// <summary>The renderers of the pieces shown in a slot ("helmet", "chest", "leg", "shoulder", "left", "leftBack").</summary>
        Renderer[] Piece(string slot)
        {
            // A slot holds either one GameObject in a field ending "ItemInstance" or a list in one
            // ending "ItemInstances"; the plural is read only when the singular is null.
            object v = Traverse.Create(Vis).Field("m_" + slot + "ItemInstance").GetValue() ?? Traverse.Create(Vis).Field("m_" + slot + "ItemInstances").GetValue();
            // When both fields are null the slot is empty and yields no renderers instead of
            // throwing.
            IEnumerable<GameObject> gos = v is GameObject g ? new[] { g } : (IEnumerable<GameObject>)v ?? new GameObject[0];
            // Passing true includes inactive children, so hidden parts of a piece are checked too.
            return gos.SelectMany(o => o.GetComponentsInChildren<Renderer>(true)).ToArray();
        }

        /// <summary>
        /// All() is true on an empty array, so the length check keeps a renderer with no materials
        /// from counting as cracked.
        /// </summary>
        static bool Cracked(Renderer r) { return r.sharedMaterials.Length > 0 && r.sharedMaterials.All(Cracked); }

        static bool Cracked(Material m)
        {
            Texture e = m.GetTexture("_EmissionMap");
            // All three must hold: a map in _EmissionMap, a name ending in the crack suffix, and
            // the emission keyword on.
            return e != null && e.name.EndsWith("_thunderbrand_crack") && m.IsKeywordEnabled("_EMISSION");
        }

        /// <summary>Takes everything off and lets the aura end, leaving the shared game as it was.</summary>
        void TakeAllOff()
        {
            foreach (var item in P.GetInventory().GetAllItems().ToList()) P.UnequipItem(item, false);
            UnityEngine.Engine.Run(2f);
        }

        [Fact]
        public void WornGearAndSkinGlowWhileThunderbrandHeldAndAllComeBackAfter()
        {
            // The finally block strips the gear even when an assertion throws, so one failure does
            // not spill into the other tests.
            try { Glow(); } finally { TakeAllOff(); }
        }

        void Glow()
        {
            Do(Worn.Select(w => "equip " + w).ToArray());
            Do("wait 0.3");
            string[] slots = { "helmet", "chest", "leg", "shoulder", "left" };
            // Baseline material arrays per renderer, compared against after switching back;
            // ToDictionary throws if a renderer appears twice.
            var originals = slots.SelectMany(Piece).ToDictionary(r => r, r => r.sharedMaterials);
            Assert.Equal(5, originals.Count);
            // The skin material and its emission settings are kept so the checks after the switch
            // back can show that this material is restored in place.
            Material skin = Vis.m_bodyModel.sharedMaterials[0];
            Texture skinMap = skin.GetTexture("_EmissionMap");
            Color skinColor = skin.GetColor("_EmissionColor");

            Do("equip MaceIron_Thunderbrand", "wait 0.25");
            foreach (var o in originals)
            {
                Assert.True(Cracked(o.Key), o.Key.name + " has no cracks");
                // The piece's first material must be none of its saved originals, so it is a new
                // material and not an edit of the old one.
                Assert.DoesNotContain(o.Key.sharedMaterials[0], o.Value);
            }
            Material lit = Vis.m_bodyModel.sharedMaterials[0];
            Assert.True(Cracked(lit));
            // The crack map has real cracks in it: bright pixels over a faint even glow.
            Color32[] px = ((Texture2D)lit.GetTexture("_EmissionMap")).GetPixels32();
            // Blue channel as brightness: for a 64×64 map (4096 pixels) this needs over 40 pixels
            // above 60 and, below, over 1024 opaque pixels under 20.
            Assert.True(px.Count(c => c.b > 60) > px.Length / 100, "no bright cracks in the skin map");
            Assert.True(px.Count(c => c.a == 255 && c.b < 20) > px.Length / 4, "no dark gaps between the cracks");
            var aura = P.GetComponentInChildren<ThunderbrandAura>();
            Assert.NotNull(aura);
            Assert.NotNull(aura.GetComponentInChildren<Light>());
            Do("wait 0.5");
            Assert.InRange(aura.transform.Cast<Transform>().Count(c => c.name == "Arc"), 1, Plugin.BodyArcCount.Value);

            Do("equip MaceIron", "wait 0.25");
            // Assert.Equal compares arrays element by element, so every renderer must get back the
            // very same material references.
            foreach (var o in originals) Assert.Equal(o.Value, o.Key.sharedMaterials);
            Assert.Same(skinMap, lit.GetTexture("_EmissionMap"));
            Assert.Equal(skinColor, lit.GetColor("_EmissionColor"));
            Assert.False(lit.IsKeywordEnabled("_EMISSION"));
            // The aura object stays after the plain mace goes in; only its particle emission is
            // switched off.
            Assert.False(aura.GetComponentInChildren<ParticleSystem>().emission.enabled);
        }

        [Fact]
        public void EachKindOfGearFollowsItsOwnSwitchAndTheMainSwitchStopsAll()
        {
            try
            {
                // Armour off first: helmet, chest and leg must stay plain while cape, shield and
                // skin still crack.
                Plugin.ArmorSettings.CrackTexture.Value = false;
                Do(Worn.Select(w => "equip " + w).ToArray());
                Do("equip MaceIron_Thunderbrand", "wait 0.3");
                Assert.DoesNotContain(new[] { "helmet", "chest", "leg" }.SelectMany(Piece), Cracked);
                Assert.All(Piece("shoulder").Concat(Piece("left")), r => Assert.True(Cracked(r)));
                Assert.True(Cracked(Vis.m_bodyModel.sharedMaterials[0]));
                Do("equip MaceIron", "wait 0.3");
                // The second pass inverts every switch, so the expected results mirror the first
                // pass.
                Plugin.ArmorSettings.CrackTexture.Value = true;
                Plugin.CapeSettings.CrackTexture.Value = false;
                Plugin.ShieldCrackTexture.Value = false;
                Plugin.SkinCracks.Value = false;
                Do("equip MaceIron_Thunderbrand", "wait 0.3");
                Assert.All(new[] { "helmet", "chest", "leg" }.SelectMany(Piece), r => Assert.True(Cracked(r)));
                Assert.DoesNotContain(Piece("shoulder").Concat(Piece("left")), Cracked);
                Assert.False(Cracked(Vis.m_bodyModel.sharedMaterials[0]));
                // The longer wait lets the aura end, because the main-switch check below expects
                // no aura component at all.
                Do("equip MaceIron", "wait 2");

                Plugin.GearWithMace.Value = false;
                Do("equip MaceIron_Thunderbrand", "wait 0.3");
                Assert.DoesNotContain(new[] { "helmet", "chest", "leg", "shoulder", "left" }.SelectMany(Piece), Cracked);
                Assert.Null(P.GetComponentInChildren<ThunderbrandAura>());
            }
            finally
            {
                // All switches go back to true, the state the other tests expect, before the gear
                // comes off.
                Plugin.GearWithMace.Value = true;
                Plugin.ArmorSettings.CrackTexture.Value = true;
                Plugin.CapeSettings.CrackTexture.Value = true;
                Plugin.ShieldCrackTexture.Value = true;
                Plugin.SkinCracks.Value = true;
                TakeAllOff();
            }
        }

        [Fact]
        public void SheathedThunderbrandKeepsTheGlowAndNewPiecesArePainted()
        {
            try { Sheathed(); } finally { TakeAllOff(); }
        }

        void Sheathed()
        {
            Do("equip ShieldSilver", "equip MaceIron_Thunderbrand", "wait 0.3");
            // Single() also fails if the shield shows more or fewer than one renderer.
            Assert.True(Cracked(Piece("left").Single()));
            // Sheathed: the mace and the shield go to the back; the new back shield is painted.
            Do("sheathe", "wait 0.3");
            // Sheathing leaves no current weapon; the shield moves from "left" to "leftBack", and
            // the piece there must be cracked while the aura stays.
            Assert.Null(P.GetCurrentWeapon());
            Assert.Empty(Piece("left"));
            Assert.True(Cracked(Piece("leftBack").Single()));
            Assert.NotNull(P.GetComponentInChildren<ThunderbrandAura>());
            // A helmet put on, taken off and put on again is a new object each time, and each is painted.
            Do("equip HelmetBronze", "wait 0.3");
            Renderer first = Piece("helmet").Single();
            Assert.True(Cracked(first));
            P.UnequipItem(P.m_helmetItem, false);
            Do("wait 0.3", "equip HelmetBronze", "wait 0.3");
            Renderer second = Piece("helmet").Single();
            // Unity's == reports a destroyed object as null, so this shows the first helmet was
            // destroyed and a separate one was created.
            Assert.True(first == null && second != null);
            Assert.True(Cracked(second));
        }
    }
}
