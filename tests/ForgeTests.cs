/*
 * Tests how the Thunderbrand clones of club weapons are made: their names, damage, recipes, and
 * the attacks of the two-handed ones. Some tests read the clones that the shared game already
 * holds in ObjectDB.instance; others run a command script through ExampleRun with changed settings
 * and match the printed item list and log. The spawn test breaks recipes on purpose and calls the
 * local player's OnSpawned to run the fix-ups again, then calls it once more under the default
 * setting, which both restores the game for the other tests in the "game" collection and sets up
 * its last checks.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MaceThunderbrand.Tests
{
    [Collection("game")]
    public class ForgeTests
    {
        private readonly GameFixture game;
        public ForgeTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Looks up by prefab name; a missing prefab throws NullReferenceException rather than
        /// failing an assert.
        /// </summary>
        static ItemDrop.ItemData.SharedData Shared(string name) { return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared; }

        /// <summary>
        /// Recipes are matched by the name of their item prefab, and recipes with no item are
        /// skipped.
        /// </summary>
        static Recipe[] RecipesFor(string name) { return ObjectDB.instance.m_recipes.Where(r => r.m_item != null && r.m_item.name == name).ToArray(); }

        [Fact]
        public void ForgeMakesALightningCloneWithItsRecipeAndLeavesTheBaseAlone()
        {
            // The clone is found both by name and by its name's stable hash, so it is registered
            // under both.
            GameObject clone = ObjectDB.instance.GetItemPrefab("MaceIron_Thunderbrand");
            Assert.Same(clone, ObjectDB.instance.GetItemPrefab("MaceIron_Thunderbrand".GetStableHashCode()));
            var sh = Shared("MaceIron_Thunderbrand");
            var b = Shared("MaceIron");
            Assert.Equal("Thunderbrand Iron Mace", sh.m_name);
            Assert.Equal(55f, sh.m_damages.m_blunt);
            Assert.Equal(27.5f, sh.m_damages.m_lightning);          // 55 x 0.5
            Assert.Equal(3f, sh.m_damagesPerLevel.m_lightning);     // 6 x 0.5, no flat bonus
            // Pierce counts too: (90 + 20) x 0.5.
            Assert.Equal(55f, Shared("MaceNeedle_Thunderbrand").m_damages.m_lightning);
            // The base is as it was, and shares no item data with the clone.
            Assert.Equal("$item_maceiron", b.m_name);
            // The base prefab still has no lightning, and the NotSame checks show its shared data,
            // attack and hit effects were copied for the clone rather than shared.
            Assert.Equal(0f, b.m_damages.m_lightning);
            Assert.Equal(0f, b.m_damagesPerLevel.m_lightning);
            Assert.NotSame(b, sh);
            Assert.NotSame(b.m_attack, sh.m_attack);
            Assert.NotSame(b.m_hitEffect, sh.m_hitEffect);

            Recipe r = Assert.Single(RecipesFor("MaceIron_Thunderbrand"));
            Assert.Equal("forge", r.m_craftingStation.name);
            Assert.Equal(2, r.m_minStationLevel);
            // Each resource reads "prefab amount per-level"; only the Thunderstone count grows
            // with the item's level.
            Assert.Equal(new[] { "MaceIron 1 0", "Thunderstone 3 1", "TrophyEikthyr 1 0" },
                r.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount + " " + q.m_amountPerLevel));
            // MaceNeedle has no recipe of its own: the station and level of the built-in list.
            Recipe needle = Assert.Single(RecipesFor("MaceNeedle_Thunderbrand"));
            // Reads "station level", so a forge at level 4 here.
            Assert.Equal("forge 4", needle.m_craftingStation.name + " " + needle.m_minStationLevel);
        }

        [Fact]
        public void SpawnTakesOutDuplicatesLinesUpStationsAndGivesSledgesTheSlam()
        {
            ObjectDB db = ObjectDB.instance;
            Recipe own = Assert.Single(RecipesFor("MaceIron_Thunderbrand"));
            // Another mod adds a second recipe for the same item; a recipe is moved to the wrong station.
            Recipe extra = ScriptableObject.CreateInstance<Recipe>();
            extra.m_item = db.GetItemPrefab("MaceIron_Thunderbrand").GetComponent<ItemDrop>();
            db.m_recipes.Add(extra);
            Recipe sledge = Assert.Single(RecipesFor("SledgeIron_Thunderbrand"));
            CraftingStation forge = sledge.m_craftingStation;
            // Moves the sledge's recipe to the club's station at level 1, so the fix-up has a
            // wrong station to correct.
            sledge.m_craftingStation = RecipesFor("Club").Single().m_craftingStation;
            sledge.m_minStationLevel = 1;
            var stag = Shared("SledgeStagbreaker_Thunderbrand");
            var demo = Shared("SledgeDemolisher_Thunderbrand");
            var flame = Shared("SledgeFlametal");
            try
            {
                Plugin.TwoHandedMainAttack.Value = "own";
                game.Host.Player.OnSpawned();
                // The duplicate is taken out and the clone's own recipe is the one kept.
                Assert.Same(own, Assert.Single(RecipesFor("MaceIron_Thunderbrand")));
                // The recipe is back at the forge, at level 3, and the forge is its repair station
                // too.
                Assert.Equal("forge 3", sledge.m_craftingStation.name + " " + sledge.m_minStationLevel);
                Assert.Same(forge, sledge.m_repairStation);
                // own: the plain sledges' main attacks, the Flametal sledge's slam as secondary (a copy).
                Assert.Equal("sledge_slam swing_demolisher", stag.m_attack.m_attackAnimation + " " + demo.m_attack.m_attackAnimation);
                // Under "own" the Demolisher clone keeps its axe-like hold.
                Assert.Equal(ItemDrop.ItemData.AnimationState.TwoHandedAxe, demo.m_animationState);
                Assert.Equal("sledge_slam", Shared("SledgeIron_Thunderbrand").m_secondaryAttack.m_attackAnimation);
                // Each clone gets its own copy of the Flametal sledge's secondary attack, not the
                // same object.
                Assert.NotSame(flame.m_secondaryAttack, stag.m_secondaryAttack);
                Assert.Equal("mace_secondary", Shared("MaceIron_Thunderbrand").m_secondaryAttack.m_attackAnimation);
            }
            finally
            {
                Plugin.TwoHandedMainAttack.Value = "auto";
                // Runs the fix-up again under "auto", which the checks after the try depend on.
                game.Host.Player.OnSpawned();
            }
            // auto: a sledge whose main attack is the slam, or held differently, swings the Flametal sledge's.
            Assert.Equal("swing_sledge swing_sledge", stag.m_attack.m_attackAnimation + " " + demo.m_attack.m_attackAnimation);
            Assert.Equal(ItemDrop.ItemData.AnimationState.TwoHandedClub, demo.m_animationState);
            // The plain SledgeIron is left without a secondary; only the clones get one.
            Assert.True(string.IsNullOrEmpty(Shared("SledgeIron").m_secondaryAttack.m_attackAnimation));

            // An unknown source: the clones keep their own secondary and the log names the candidates.
            string dir = ExampleRun.NewDir();
            // Names an item that is not in the game, so the run falls back and logs what could be
            // used instead.
            ExampleRun.Edit(dir, "Secondary.TwoHandedSecondaryFrom = NoSuchSledge");
            string output = ExampleRun.Run(dir, "");
            Assert.Contains("[TwoHanded] no item with a secondary attack was found for 'NoSuchSledge'", output);
            Assert.Contains("Two-handed items that do have one: SledgeFlametal (Flametal Sledgehammer).", output);
            Assert.Contains("[TwoHanded] SledgeIron_Thunderbrand: main swing_sledge (the plain sledge's), secondary none", output);
        }

        [Fact]
        public void DiscoveryFollowsTheCloningSettings()
        {
            // Defaults: vanilla-named club weapons are found, another mod's and an electric one are not.
            foreach (string n in new[] { "MaceBone", "MaceIron_Rusty", "SledgeFlametal" })
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(n + "_Thunderbrand"));
            // With the defaults these four get no clone.
            foreach (string n in new[] { "RuneHammer", "MaceStormcaller", "SwordIron", "Torch" })
                Assert.Null(ObjectDB.instance.GetItemPrefab(n + "_Thunderbrand"));

            string dir = ExampleRun.NewDir();
            ExampleRun.Edit(dir, "Debug.VerboseLog = true", "Cloning.CloneModdedItems = true", "Cloning.RequireRecipe = true",
                            "Cloning.ExcludeNames = Cheat,,Bone", "Maces.ExtraMaces = SwordIron, NoSuchMace, MaceStormcaller, Club");
            // "restart" starts the world again between two item listings.
            string output = ExampleRun.Run(dir, "items\nrestart\nitems");
            Assert.Contains("RuneHammer_Thunderbrand: \"Thunderbrand Rune Hammer\"", output);
            // The next start of the world raises the event again: every clone is listed once, none is made twice.
            Assert.Single(Regex.Matches(ExampleRun.After(output, "> restart"), "RuneHammer_Thunderbrand:"));
            // Any positive count after the restart fails, so the second start registers no new
            // maces.
            Assert.DoesNotMatch("Registered [1-9][0-9]* thunderbrand maces", ExampleRun.After(output, "> restart"));
            // Slash counts like blunt: 55 slash at ratio 0.5 gives 27.5 lightning.
            Assert.Contains("SwordIron_Thunderbrand: \"Thunderbrand Iron Sword\" damage slash 55.00, lightning 27.50", output);
            Assert.Contains("[Maces] ExtraMaces: NoSuchMace is not in this game", output);
            Assert.Contains("[Maces] MaceStormcaller already does lightning damage; left alone", output);
            // Excluded by name, and without a recipe.
            Assert.Contains("club-skill weapons left alone (add a name to Maces/ExtraMaces to clone one anyway): MaceBone MaceIron_Rusty", output);
            Assert.DoesNotContain("MaceBone_Thunderbrand:", output);
            // Eleven clones are registered with the modded items, extra names and exclusions
            // above.
            Assert.Contains("Registered 11 thunderbrand maces (3 found in the game", output);
        }

        [Fact]
        public void NamesAreTitleCasedAndRepeatsGetThePrefabWords()
        {
            // "iron mace" is title-cased, and as the name is taken, the prefab's words go in brackets.
            Assert.Equal("Thunderbrand Iron Mace (Mace Iron Rusty)", Shared("MaceIron_Rusty_Thunderbrand").m_name);
        }

        [Fact]
        public void RecipeMaterialsAndLightningFollowTheSettings()
        {
            string dir = ExampleRun.NewDir();
            // An empty Material1 drops Thunderstone from the recipe, and "trophy_eikthyr" is found
            // as TrophyEikthyr.
            ExampleRun.Edit(dir, "Recipe.Material1 = ", "Recipe.Material2 = trophy_eikthyr", "Recipe.Amount2 = 2",
                            "Damage.LightningRatio = 0.1", "Damage.FlatLightningBonus = 4");
            string output = ExampleRun.Run(dir, "items");
            // Lightning is blunt x ratio + flat bonus: 12 x 0.1 + 4 = 5.2; per level 6 x 0.1 =
            // 0.6, without the flat bonus.
            Assert.Contains("Club_Thunderbrand: \"Thunderbrand Club\" damage blunt 12.00, lightning 5.20; per level blunt 6.00, lightning 0.60", output);
            Assert.Contains("  recipe at piece_workbench level 1: Club x1 (+0/level), TrophyEikthyr x2 (+0/level)\n", output);

            ExampleRun.Edit(dir, "Recipe.Material1 = Thunderstne", "Damage.LightningRatio = 0", "Damage.FlatLightningBonus = 0");
            output = ExampleRun.Run(dir, "items");
            // The misspelled material is reported once, even though many clones use the recipe.
            Assert.Single(Regex.Matches(output, "the item 'Thunderstne' is not in this game"));
            // With ratio and bonus at 0 the clone still gets 1.00 lightning, and no lightning per
            // level.
            Assert.Contains("SledgeIron_Thunderbrand: \"Thunderbrand Iron Sledge\" damage blunt 90.00, lightning 1.00; per level blunt 6.00\n", output);
            // The misspelled name is not replaced by Thunderstone; the material is left out of the
            // recipe.
            Assert.DoesNotContain("Thunderstone x", output);
        }
    }
}
