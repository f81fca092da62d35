/*
 * Runs the game with the Base Camp plug-in through GameRun and checks what the run leaves behind:
 * the settings file, the log lines, what a look at the sale spot and a purchase show, and the
 * save. WithSetting seeds the settings file before a run, so the plug-in reads a chosen value
 * instead of writing its defaults. One test skips the game run and calls the plug-in's private
 * template maker by reflection on a hand-built item directory, to trace how the chest's source
 * item is picked. Being in a named xUnit collection keeps these tests from running in parallel
 * with others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BaseCamp.Tests
{
    /// <summary>The plug-in loaded with its settings; the tent's chest in the game's item list; the
    /// tent for sale at Fort Aestrin and bought there.</summary>
    [Collection("CampMb.Own")]
    public class SaleTests
    {
        /// <summary>
        /// The section header the plug-in's settings sit under; WithSetting writes it above its one
        /// setting so that setting lands in the plug-in's section.
        /// </summary>
        const string Section = "[Base Camp - A Portable Wall Tent]";
        /// <summary>
        /// A command aimed at the sale spot; its answer is a 'LOOK:' line of item name and price,
        /// which tells the tests whether the chest is on offer.
        /// </summary>
        const string Look = "look -78.45 2.5 44.64";
        /// <summary>
        /// Logged when the chest is put out for sale; the tests that expect no sale assert that
        /// this line is absent.
        /// </summary>
        const string SetOut = "'Base Camp - Wall Tent' set out for sale at Fort Aestrin";

        static GameRun WithSetting(string setting)
        {
            var g = new GameRun();
            // The settings folder may not exist before any run, and WriteAllText throws if it is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(g.ConfigFile));
            File.WriteAllText(g.ConfigFile, Section + "\n" + setting + "\n");
            return g;
        }

        // ---- issue 2: the plug-in loads ----

        [Fact]
        public void TheLoaderLoadsThePluginWithItsSettingsAndPatches()
        {
            var g = new GameRun();
            // A run with no extra arguments and no settings file, so every setting checked below
            // must appear with its default.
            g.Play("");
            string cfg = File.ReadAllText(g.ConfigFile);
            Assert.Contains(Section, cfg);
            // Each tuple is matched as a block: a "## description" line, then type, then default,
            // then an optional range line, then "key = value". Regex.Escape is needed because the
            // save-number description carries an unclosed "(1200 to 1399", which would break the
            // pattern unescaped; the ".*" takes the rest of that line.
            foreach (var (key, description, type, value) in new[] {
                ("For sale at Fort Aestrin", "The tent, packed in its sea chest, is for sale at Fort Aestrin", "Boolean", "true"),
                ("Tent price in Aestrin Crowns", "What the map and instrument seller at Fort Aestrin asks", "Int32", "1000"),
                ("Tent save number", "The number of the Base Camp wall tent's entry in the game's save table (1200 to 1399", "Int32", "1255"),
                ("Sale spot nudge east", "Moves the chest for sale at Fort Aestrin this many metres east", "Single", "0"),
                ("Sale spot nudge north", "Moves the chest for sale at Fort Aestrin this many metres north", "Single", "0") })
                Assert.Matches("## " + Regex.Escape(description) + ".*\n# Setting type: " + type + "\n# Default value: " + value
                    + "\n(# Acceptable value range: .*\n)?" + Regex.Escape(key) + " = " + value + "\n", cfg);
            // Single rather than just present, so a patch that reported twice would fail the test.
            foreach (string fitted in new[] { "] BaseCamp: the save block fitted", "] Base Camp: the portable tent: its chest",
                "] Base Camp: the tent's chest sold at Fort Aestrin as the game sells any item", "] Base Camp: the tent's chest kept from the game's far-item rule" })
                Assert.Single(g.Lines(fitted));
            // Any warning, error, exception or refusal wording anywhere in the output fails a
            // clean load.
            foreach (string bad in new[] { "[Warning", "[Error", "EXCEPTION", "NO ", "not found", "not fitted" })
                Assert.Empty(g.Lines(bad));
            Assert.Single(g.Lines("] Base Camp - A Portable Wall Tent 0.1.4 loaded: the wall tent in its chest 'Base Camp - Wall Tent', for sale at Fort Aestrin"
                + " by the map and instrument stall (1000 Aestrin Crowns, house number 1255, chest item 32755)."));
        }

        [Fact]
        public void APriceInTheFileIsReadBackAndAsked()
        {
            // Setting 800 should flow into both the load line and the shop price.
            var g = WithSetting("Tent price in Aestrin Crowns = 800");
            g.Play("", "wait 3", Look);
            Assert.Contains("(800 Aestrin Crowns, house number 1255", Assert.Single(g.Lines(" 0.1.4 loaded: ")));
            // The expected worth is twice the asked price: 800 pairs with 1600, as the default
            // 1000 pairs with 2000.
            Assert.Contains("worth 1600, so the shop asks about 800 Aestrin Crowns", Assert.Single(g.Lines(SetOut)));
            Assert.Contains("LOOK: Base Camp - Wall Tent / 800 Aestrin Crowns", g.Lines("LOOK:"));
        }

        // ---- issue 3: the tent's chest in the game's item list ----

        [Fact]
        public void TheChestIsMadeFromTheGamesItemAndPutInTheItemList()
        {
            var g = new GameRun();
            g.Play("", "wait 3", Look);
            string made = Assert.Single(g.Lines("] Base Camp: the tent's chest (the packed tent) made from the game's item "));
            Assert.EndsWith("item 2 'rope coil' (ShipItem), dressed as a worn stained-pine sea chest 'Base Camp - Wall Tent' 1.08 x 0.84 x 0.67 m, 20 kg.", made);
            string listed = Assert.Single(g.Lines("] Base Camp: the tent's chest (the packed tent) is in the game's item list at 32755."));
            // The chest must be made before it is listed, so the 'made' line has to come earlier
            // in the output.
            Assert.True(g.Output.IndexOf(made) < g.Output.IndexOf(listed));
            Assert.Contains("worth 2000, so the shop asks about 1000 Aestrin Crowns", Assert.Single(g.Lines(SetOut)));
            Assert.Contains("LOOK: Base Camp - Wall Tent / 1000 Aestrin Crowns", g.Lines("LOOK:"));
        }

        [Fact]
        public void AChestNumberHeldByAnotherItemLeavesTheChestOutOfTheGame()
        {
            var g = new GameRun();
            // The "--slot32755" argument gives the run another item at 32755, the chest's own item
            // number, and the later "buy" checks that nothing can be bought.
            g.Play("--slot32755", "wait 5", Look, "buy");
            Assert.Single(g.Lines("[Error  :Base Camp - A Portable Wall Tent] Base Camp: save number 32755 is already held by 'sea trunk (another mod)' (another mod)"
                + " - the tent's chest is NOT in the game;"));
            Assert.Empty(g.Lines("is in the game's item list at 32755"));
            Assert.Empty(g.Lines(SetOut));
            Assert.Empty(g.Lines("Base Camp - Wall Tent /"));
            // Only the starting purse is reported, so no money left it.
            Assert.Equal(new[] { "PURSE: 5000 crowns" }, g.Lines("PURSE:"));
        }

        /// <summary>
        /// A ShipItem subclass with no added behaviour scores as a subclass; ItemWithUse overrides
        /// OnAltActivate and so counts as an item with work of its own.
        /// </summary>
        class PlainKindOfItem : ShipItem { }
        class ItemWithUse : ShipItem { public override void OnAltActivate() { } }

        // The source chosen: the lowest score (plain ShipItem 0, subclass 10, no soft word +5), ties
        // to the lowest number, numbers from 32000 up and items with work of their own passed over.
        [Fact]
        public void TheChestsSourceIsThePlainestSoftItemOfTheGames()
        {
            // Objects under an inactive parent do not run Awake, so the fake items stay inert
            // while the maker inspects them.
            var hold = new GameObject("test items (switched off)");
            hold.SetActive(false);
            // Each item's layer is set to its number and marks it, so the chest's layer shows
            // which source was copied (the hammock at 32001 carries 10).
            GameObject Item<T>(string name, int layer, bool saveable = true, bool mesh = true) where T : ShipItem
            {
                var go = new GameObject(name) { layer = layer };
                go.transform.SetParent(hold.transform, false);
                go.AddComponent<T>();
                if (saveable) go.AddComponent<SaveablePrefab>();
                if (mesh) go.AddComponent<MeshFilter>();
                return go;
            }
            // Sized so index 32001 exists; the hammock there checks that numbers from 32000 up are
            // passed over.
            var full = new GameObject[32002];
            full[1] = Item<ShipItem>("crate", 1);
            full[2] = Item<PlainKindOfItem>("canvas bundle", 2);
            full[3] = Item<ShipItem>("cloth fish", 3); full[3].AddComponent<CookableFood>();
            full[4] = Item<ShipItem>("sail lamp", 4); new GameObject("flame").transform.SetParent(full[4].transform, false); full[4].transform.GetChild(0).gameObject.AddComponent<Light>();
            full[5] = Item<ShipItem>("blanket", 5, saveable: false);
            full[6] = Item<ShipItem>("tarp", 6, mesh: false);
            full[7] = Item<ItemWithUse>("sail bag", 7);
            full[8] = Item<ShipItem>("rope coil", 8);
            full[9] = Item<ShipItem>("sail", 9);
            full[32001] = Item<ShipItem>("hammock", 10);
            // The maker is private and static, so it is reached by reflection and invoked with a
            // null target.
            MethodInfo make = typeof(BaseCampPlugin).GetMethod("TentMakeTemplate", BindingFlags.NonPublic | BindingFlags.Static);
            var dirGo = new GameObject("test prefabs directory");
            dirGo.SetActive(false);
            var dir = dirGo.AddComponent<PrefabsDirectory>();
            // Round one: rope coil (8) and sail (9) both score 0, and the tie goes to the lower
            // number, so layer 8. Round two, without 8 and 9: crate (1), plain with no soft word,
            // scores 5 and beats canvas bundle's subclass 10. Round three, without 1, 2, 8 and 9:
            // every item left is food, lit, unsaveable, meshless, has its own use or is numbered
            // too high, so the maker returns null, read as -1.
            foreach (var (leftOut, layer) in new[] { (new int[0], 8), (new[] { 8, 9 }, 1), (new[] { 1, 2, 8, 9 }, -1) })
            {
                dir.directory = full.Select((go, i) => leftOut.Contains(i) ? null : go).ToArray();
                var chest = (GameObject)make.Invoke(null, new object[] { dir });
                Assert.Equal(layer, chest == null ? -1 : chest.layer);
                // The dressing is checked only in the first round, where the source is known to be
                // rope coil.
                if (layer != 8) continue;
                // dressed as the tent's chest: one box fitted to its mesh, the four materials in the submeshes' order
                ShipItem si = chest.GetComponent<ShipItem>();
                // Expected: the 2000 worth, a 20 kg mass, big and not yet sold, under item number
                // 32755.
                Assert.Equal(("Base Camp - Wall Tent", 2000, 20f, true, false, 32755), (chest.name, si.value, si.mass, si.big, si.sold, chest.GetComponent<SaveablePrefab>().prefabIndex));
                Assert.NotNull(chest.GetComponent<TentPackageMark>());
                var box = Assert.IsType<BoxCollider>(Assert.Single(chest.GetComponents<Collider>()));
                Mesh mesh = chest.GetComponent<MeshFilter>().sharedMesh;
                // The single box collider must match the mesh bounds in size and centre within
                // 1e-4.
                Assert.True(Vector3.Distance(mesh.bounds.size, box.size) < 1e-4f && Vector3.Distance(mesh.bounds.center, box.center) < 1e-4f);
                Assert.Equal(4, mesh.subMeshCount);
                Assert.Equal(new[] { "wood", "plinth", "iron", "worn edges" }.Select(n => "base camp chest " + n), chest.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
            }
        }

        // ---- issue 4: the tent for sale at Fort Aestrin, and buying it ----

        [Fact]
        public void TheTentIsSetOutAtTheFortAndBought()
        {
            var g = new GameRun();
            // Looks, buys, saves, then waits so the save can be read after the run.
            g.Play("", "wait 3", Look, "buy", "save", "wait 12");
            Assert.Contains("worth 2000, so the shop asks about 1000 Aestrin Crowns at the coin's starting rate", Assert.Single(g.Lines(SetOut)));
            // The spawner that sat on the sale spot is shifted 1 m, from z 44.64 to 43.64,
            // clearing the spot for the chest.
            Assert.Single(g.Lines("barrel cradle (its spawner on the spot where the tent's chest is now sold) moved 1.0 m toward the street: world (-78.68, 2.55, 44.64) to (-78.68, 2.55, 43.64)"));
            Assert.Contains("LOOK: Base Camp - Wall Tent / 1000 Aestrin Crowns", g.Lines("LOOK:"));
            // The purse drops from 5000 to 4000, exactly the 1000-crown default price.
            Assert.Equal(new[] { "PURSE: 5000 crowns", "PURSE: 4000 crowns" }, g.Lines("PURSE:"));
            Assert.Contains("HAND: Base Camp - Wall Tent", g.Lines("HAND:"));
            Assert.Single(g.Lines("NOTE: Base Camp is yours. / Hold the chest and press the use key"));
            Assert.Single(g.Lines("] Base Camp: 'Base Camp - Wall Tent' bought at Fort Aestrin for 1000 Aestrin Crowns - the wall tent is yours (its house 1255 bought);"));
            SaveContainer save = g.Save();
            Assert.Equal("packed", save.modData["BaseCamp.Place"]);
            // The save has exactly one object with scene index 1255, and it must be marked
            // purchased.
            Assert.True(Assert.Single(save.savedObjects, o => o.sceneIndex == 1255).purchased);
        }

        /// <summary>
        /// Each refused number gives its own reason: 243 falls in the 241 to 246 band, 600 is
        /// already held, and 1400 is one past a table of 1400 places. With the sale switched off,
        /// only the number note is expected.
        /// </summary>
        [Theory]
        [InlineData("Tent save number = 243", "the tent's save number 243 is one of 241 to 246 - the tent is NOT for sale.")]
        [InlineData("Tent save number = 600", "the tent's save number 600 is already held by 'house volume' - the tent is NOT for sale.")]
        [InlineData("Tent save number = 1400", "the save table has 1400 places; the tent's number 1400 is outside it - it cannot be saved.")]
        [InlineData("For sale at Fort Aestrin = false", "the wall tent holds save number 1255")]
        public void TheTentIsNotOfferedUnderARefusedNumberOrWithTheSaleOff(string setting, string said)
        {
            var g = WithSetting(setting);
            g.Play("", "wait 5", Look, "buy");
            Assert.Single(g.Lines("] Base Camp: " + said));
            Assert.Empty(g.Lines(SetOut));
            Assert.Empty(g.Lines("Base Camp - Wall Tent /"));
            // In every case the buy must leave the starting purse untouched.
            Assert.Equal(new[] { "PURSE: 5000 crowns" }, g.Lines("PURSE:"));
        }
    }
}
