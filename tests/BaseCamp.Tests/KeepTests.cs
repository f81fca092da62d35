/*
 * Checks what the tent keeps and how it survives packing, going away, saving and loading, by
 * playing the game through GameRun. Several tests call Play more than once on one GameRun; each
 * call is a new game process in the same folder, so "wait 3" then "load" picks up the save the
 * last run wrote. Besides the printed text, tests read the save itself: the "BaseCamp.Place" entry
 * in modData, the saved object with scene index 1255, which the game's text calls the tent's
 * house, and saved prefabs such as item 32755, the chest.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace BaseCamp.Tests
{
    public class KeepTests
    {
        const string Chest = "Base Camp - Wall Tent - your wall tent, its cot and its stove packed in this chest";
        /// <summary>
        /// The chest is taken, carried to 500 -6 and pitched with the same use, look and use steps
        /// as Pitch, without stepping in.
        /// </summary>
        static readonly string[] Repitch = { "take", "go 500 -6", "use", "look 500 2.2 -2", "use" };

        // ---- job 2: things kept in the tent, and packing it ----

        [Fact]
        public void ThingsKeptInTheTentAndPackingIt()
        {
            var g = new GameRun();
            // Two logs are dropped inside, so the first packing click is refused. Going to x 1150,
            // 650 m from the camp at x 500, puts them in the store, and coming back to x 450 puts
            // them back. The second packing click is made with one log still in hand; after the
            // save that log is dropped and the chest pitched again.
            string output = g.Play("", Acts.Join(Acts.Pitch, Acts.Wood(0), "look 499 2.2 0.5", "drop", Acts.Wood(1), "look 501 2.2 0.5", "drop",
                Acts.Roll, "click", "go 1150 0", "wait 2", "go 450 -6", "wait 2", "go 500 -1.5", "look 499 2.25 0.5", "take", "go 500 -5", "drop",
                "go 500 -1.2", "look 501 2.25 0.5", "take", "go 500 -1", Acts.Roll, "click", "save",
                "go 500 -5.5", "drop", "go 500 -1", "look 498.95 2.6 -0.23", Repitch, "go 499 -1.2", Acts.Roll, "click"));
            Assert.Contains("NOTE: Take your things out first. / (2 still in the tent)", Acts.After(output, "click", 1));
            Assert.Contains("Base Camp: 2 thing(s) kept in your wall tent put away in its store (you went away)", Acts.Between(output, "go 1150 0", "go 450 -6"));
            Assert.Contains("Base Camp: 2 thing(s) kept in your wall tent put back where they were left.", Acts.Between(output, "go 450 -6", "go 500 -1.5"));
            Assert.Contains("LOOK: firewood", Acts.After(output, "look 499 2.25 0.5"));
            Assert.Contains("LOOK: firewood", Acts.After(output, "look 501 2.25 0.5"));
            string packed = Acts.After(output, "click", 2);     // with the thing in hand
            Assert.Contains("Base Camp: 1 thing(s) in your hands or pockets let go from your wall tent", packed);
            Assert.Contains("NOTE: Your tent is packed into its chest.", packed);
            Assert.Contains("WEATHER: outdoors", packed);                      // the same spot, the tent gone
            Assert.DoesNotContain("HAND:", packed);
            Assert.Contains("its chest (item 32755) set down at (499.0, 2.6, -0.2); its house 1255 kept, bought, empty.", packed);   // 1.3 m ahead
            Assert.Contains("LOOK: " + Chest, packed);
            SaveContainer save = g.Save();
            Assert.Equal("packed", save.modData["BaseCamp.Place"]);
            Assert.True(save.savedObjects.Single(entry => entry.sceneIndex == 1255).purchased);
            // The fifth take is the chest at the start of Repitch: two logs fetched, two picked up
            // from the floor, then the chest.
            Assert.Contains("HAND: Base Camp - Wall Tent", Acts.After(output, "take", 5));
            Assert.Equal(2, g.Lines("Base Camp: your wall tent pitched -").Count);
            // packed from beside the cot: the chest on the ground, not on the tent's head room
            Assert.Contains("set down at (498.5, 2.6, -0.0)", Acts.After(output, "click", 3));
        }

        [Fact]
        public void ThingsGoAwayBeyond600AndBackWithin300ThoseInHandStayWithYou()
        {
            var g = new GameRun();
            // One log stays on the floor and the other is carried in hand. Measured from x 500, x
            // 950 is 450 m off, x 1150 is 650, x 950 again 450 and x 1450 is 950. The floor log
            // goes into the store at 650 and stays there at 450, coming back only at x 450; the
            // log in hand stays with the player at 650 and is let go from the tent at 950.
            string output = g.Play("", Acts.Join(Acts.Pitch, Acts.Wood(0), "look 499 2.2 0.5", "drop", Acts.Wood(1), "look 501 2.2 0.5", "drop",
                "look 501 2.25 0.5", "take", "go 950 0", "wait 2", "go 1150 0", "wait 2", "go 950 1", "wait 2", "go 1450 0", "wait 2",
                "go 450 -6", "wait 2", "go 500 -1.5", "look 499 2.25 0.5", "save"));
            Assert.DoesNotContain("put away", Acts.Between(output, "go 950 0", "go 1150 0"));       // 450 m: nothing moves
            Assert.Contains("Base Camp: 1 thing(s) kept in your wall tent put away in its store (you went away) - put back when you are near and it stands; 1 in your hands or pockets left with you.",
                Acts.Between(output, "go 1150 0", "go 950 1"));
            Assert.DoesNotContain("put back", Acts.Between(output, "go 950 1", "go 1450 0"));
            Assert.Contains("Base Camp: 1 thing(s) in your hands or pockets let go from your wall tent (you went away with them)", Acts.Between(output, "go 1450 0", "go 450 -6"));
            Assert.Contains("Base Camp: 1 thing(s) kept in your wall tent put back where they were left.", Acts.Between(output, "go 450 -6", "go 500 -1.5"));
            Assert.DoesNotContain("HAND:", output.Substring(output.IndexOf("> go 950 0")));
            Assert.Contains("LOOK: firewood", Acts.After(output, "look 499 2.25 0.5"));
            // Exactly one saved prefab has the tent's house 1255 as its parent.
            Assert.Single(g.Save().savedPrefabs, entry => entry.parentObject == 1255);
        }

        // ---- job 3: save and load ----

        [Fact]
        public void SaveAndLoadBringTheTentBack()
        {
            var g = new GameRun();
            g.Play("", Acts.Join(Acts.Pitch, Acts.Wood(0), Acts.Stove, "click", "hours 1", "save", "go 450 -6", "load", "wait 2"));
            Assert.Equal(2, g.Lines("Base Camp: your wall tent built pitched on island 3").Count);
            // A new process in the same folder: the load reads the save made an hour into the
            // burn, and after four more hours the stove is out, so the packing click succeeds.
            string output = g.Play("", "wait 3", "load", "wait 2", Acts.Stove, "hours 4", Acts.Roll, "click", "save");
            Assert.Contains("LOOK: stove (burning: 1 log, this one 1 h 5", Acts.After(output, Acts.Stove));     // its logs and hours kept
            Assert.Contains("Base Camp: your wall tent (from the save file) - pitched on island 3 (island 3 (Camp)) at (0.0, 2.2, -0.1).", output);
            Assert.Single(g.Lines("Base Camp: your wall tent built"));
            Assert.Contains("NOTE: Your tent is packed into its chest.", output);      // bought: "Buy the tent first." else
            // A third run loads the save written after packing, finds the tent in its chest and
            // pitches it again from there.
            output = g.Play("", Acts.Join("wait 3", "load", "look 498.95 2.6 -0.23", Repitch));
            Assert.Contains("Base Camp: your wall tent (from the save file) - packed in its chest.", output);
            Assert.Contains("LOOK: " + Chest, Acts.After(output, "look 498.95 2.6 -0.23"));
            Assert.Single(g.Lines("Base Camp: your wall tent pitched -"));
        }

        [Fact]
        public void SaveBlockKeepsTheTentsEntryWithThingsPutAway()
        {
            var g = new GameRun();
            // One log is left on the floor and the player goes 650 m away, so the save is written
            // while that log sits in the tent's store.
            g.Play("", Acts.Join(Acts.Pitch, Acts.Wood(0), "look 499 2.2 0.5", "drop", "go 1150 0", "wait 2", "save"));
            SaveObjectData tent = g.Save().savedObjects.Single(entry => entry.sceneIndex == 1255);
            Assert.True(tent.purchased);
            Assert.Equal(4, tent.cachedItems.Single().prefabIndex);
            // The second run loads that save and saves again at once, so the house entry checked
            // next has gone through a load and a new save; then the player comes back near the
            // tent.
            string output = g.Play("", "wait 3", "load", "save", "go 450 -6", "wait 2", "go 500 -1", "look 499 2.25 0.5");
            Assert.True(g.Save().savedObjects.Single(entry => entry.sceneIndex == 1255).purchased);
            Assert.Contains("Base Camp: 1 thing(s) kept in your wall tent put back where they were left.", output);
            Assert.Contains("LOOK: firewood", Acts.After(output, "look 499 2.25 0.5"));
        }

        [Fact]
        public void SaveFromBeforeBuyingPutsTheChestBackForSale()
        {
            var g = new GameRun();
            // The save is written before the purchase, so loading it after buying must undo the
            // purchase.
            string output = g.Play("", "wait 3", "save", "look -78.45 2.5 44.64", "buy", "go -70 44", "load", "wait 3");
            Assert.Contains("Base Camp: your wall tent (from the save file) - not yours yet (for sale at Fort Aestrin).", output);
            Assert.Contains("LOOK: Base Camp - Wall Tent / 1000 Aestrin Crowns", Acts.Between(output, "load", "quit"));
        }

        [Fact]
        public void UnreadablePlaceIsTakenAsPacked()
        {
            var g = new GameRun();
            g.Play("", Acts.Join(Acts.Pitch, "save"));
            // Each place string is written into the save in turn and loaded in a new run; each
            // must be refused and taken as packed.
            foreach (string place in new[] { "isl;x", "isl;3;0;2.2;-0.1;east" })
            {
                SaveContainer save = g.Save();
                save.modData["BaseCamp.Place"] = place;
                // The edited container is written over slot1.save, the file the next run's load
                // reads.
                using (FileStream file = File.Create(Path.Combine(g.Dir, "saves", "slot1.save"))) new BinaryFormatter().Serialize(file, save);
                string output = g.Play("", "wait 3", "load", "wait 2");
                Assert.Contains("Base Camp: the tent's place in the save file could not be read ('" + place + "') - taken as packed in its chest.", output);
                Assert.Contains("Base Camp: your wall tent (from the save file) - packed in its chest.", output);
                Assert.DoesNotContain("your wall tent built", output);
            }
        }

        [Fact]
        public void LoadMadeLyingInTheCotLeavesNoSleepBehind()
        {
            var g = new GameRun();
            // The player lies on the cot before saving; after the load the cot offers lying down
            // again, and the packing click is not blocked.
            string output = g.Play("", Acts.Join(Acts.Pitch, "look 498.35 2.5 1.2", "click", "save", "load", "wait 1", "go 500 -1.2", Acts.Roll, "click"));
            Assert.Contains("LOOK: cot (bed) / click to lie down and sleep", Acts.After(output, "go 500 -1.2"));     // up, after the load
            Assert.Contains("NOTE: Your tent is packed into its chest.", Acts.After(output, "click", 2));
        }

        [Fact]
        public void LoadWhilePlacingStopsThePlacing()
        {
            var g = new GameRun();
            // Use starts placing the tent and the save is made while placing; after the load the
            // chest can be taken and used again from the start, and the tent is never pitched.
            string output = g.Play("", Acts.Join(Acts.Buy, "use", "save", "load", "wait 1", "look 499.7 2.7 -6", "take", "use"));
            Assert.Contains("SIGN: pitch tent", Acts.After(output, "use"));
            Assert.Contains("LOOK: Press the use key to choose a place for your tent", Acts.After(output, "take"));
            Assert.DoesNotContain("NOTE: Your tent is pitched.", output);
        }

        [Fact]
        public void FarItemRulePassesOverTheChestOnly()
        {
            var g = new GameRun();
            // The chest is dropped near x 500 and the player goes 1100 m away to x 1600, then back
            // to look where it lay.
            string output = g.Play("", Acts.Join(Acts.Buy, "look 500 2.2 -4", "drop", "go 1600 0", "wait 2", "go 450 -6.5", "go 500 -6.5", "look 500 2.3 -4", "save"));
            Assert.Contains("LOOK: " + Chest, Acts.Between(output, "go 500 -6.5", "save"));
            var items = g.Save().savedPrefabs.Select(entry => entry.prefabIndex).ToList();
            Assert.Contains(32755, items);
            Assert.DoesNotContain(1, items);        // the crate, 1095 m away, gone by the game's rule
        }
    }
}
