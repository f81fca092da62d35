/*
 * Checks life in the pitched tent by playing the game through GameRun and reading back what it
 * printed. Acts holds the shared action lists: Buy buys the tent's chest and walks back, Pitch
 * places and pitches the tent from it and steps inside, and Wood fetches one log into the tent.
 * Join flattens these into one list for Play. After and Between cut the printed text at the ">
 * action" prompts, so each assertion sees only what followed one action.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BaseCamp.Tests
{
    /// <summary>The actions the tests share, and what the game printed after one of them.</summary>
    internal static class Acts
    {
        /// <summary>
        /// Look actions aimed at the stove and at the spot where a click packs the tent; that
        /// packing click is refused while the stove burns, as the ninth click in the first test
        /// shows.
        /// </summary>
        internal const string Stove = "look 500.55 2.6 1.78", Roll = "look 498.35 2.28 0.21";
        internal static readonly string[] Buy = { "wait 3", "look -78.45 2.5 44.64", "buy", "go 450 -6", "go 500 -6" };
        /// <summary>
        /// Buy followed by use to start placing, a look at the ground, use again to pitch there,
        /// and a step inside to 500 -1; Concat builds a new array, so Buy is left as it was.
        /// </summary>
        internal static readonly string[] Pitch = Buy.Concat(new[] { "use", "look 500 2.2 -2", "use", "go 500 -1" }).ToArray();

        /// <summary>Firewood number n of the four on the ground, taken and brought into the tent.</summary>
        internal static string[] Wood(int n) { return new[] { "go 509 8.5", "look 509 2.26 " + new[] { "10", "10.3", "10.6", "10.9" }[n], "take", "go 500 -1" }; }

        /// <summary>
        /// Strings and string arrays mix in any order and keep it; any other argument fails the
        /// cast. Join(Pitch, "click", Wood(0)) gives the 9 actions of Pitch, then click, then the 4
        /// of Wood(0): 14 in all.
        /// </summary>
        internal static string[] Join(params object[] parts)
        {
            var all = new List<string>();
            foreach (object part in parts) if (part is string one) all.Add(one); else all.AddRange((string[])part);
            return all.ToArray();
        }

        /// <summary>What was printed after the nth time the action was typed, up to the next action.</summary>
        internal static string After(string output, string action, int nth = 1)
        {
            // The leading newline lets a prompt at the very start split like the rest. Each block
            // begins with the typed action, matched as a whole first line, so "go 500 -1" never
            // matches "go 500 -1.5". First throws when the action was typed fewer than nth times.
            // For "> take\nHAND: log\n> go" and "take", the block is "take\nHAND: log" and the
            // result "\nHAND: log".
            string found = ("\n" + output).Split("\n> ").Where(block => block.Split('\n')[0] == action).Skip(nth - 1).First();
            return found.Substring(action.Length);
        }

        /// <summary>What was printed from the first time one action was typed to the first time another was after it.</summary>
        internal static string Between(string output, string from, string to)
        {
            // The end is searched from just past the start, so the text keeps the "> from" line
            // and stops before the "> to" line. A missing to gives -1 and Substring throws; a
            // missing from makes both searches run from the top.
            int start = output.IndexOf("> " + from + "\n"), end = output.IndexOf("> " + to + "\n", start + 1);
            return output.Substring(start, end - start);
        }
    }

    public class CampTests
    {
        [Fact]
        public void LivingInThePitchedTent()
        {
            var g = new GameRun();
            string output = g.Play("", Acts.Join(Acts.Pitch,
                "look 500.3 3 -2.6", "click", "look 500 2.2 0", "look 499.7 3.3 -2.6", "wait 2", "look 499.8 4.12 -2.62", "click",
                "look 498.35 2.5 1.2", "click", "look 498.35 2.5 1.21", "click",
                Acts.Wood(0), Acts.Stove, "click", Acts.Wood(1), Acts.Stove, "click", Acts.Wood(2), Acts.Stove, "click",
                Acts.Wood(3), Acts.Stove, "click", Acts.Roll, "click", "hours 9", "look 500.55 2.61 1.78",
                "go 500 -4", "go 498.2 -1.5"));
            Assert.Contains("WEATHER: indoors", Acts.After(output, "go 500 -1"));
            Assert.Contains("LOOK: tent flap / let down", Acts.After(output, "click", 1));
            Assert.Contains("LOOK: tent flap / let down", Acts.After(output, "look 499.7 3.3 -2.6"));   // the other flap
            Assert.Contains("LOOK: (nothing)", Acts.After(output, "wait 2"));             // rolled up out of the doorway
            Assert.Contains("LOOK: tent flap / let down", Acts.After(output, "look 499.8 4.12 -2.62"));
            Assert.Contains("LOOK: tent flap / roll up", Acts.After(output, "click", 2));
            Assert.Contains("AT: (498.4, 2.7, 1.7)", Acts.After(output, "click", 3));
            Assert.Contains("LOOK: cot (bed) / click to get up", Acts.After(output, "look 498.35 2.5 1.21"));
            Assert.Contains("AT: (499.1, 2.2, 1.1)", Acts.After(output, "click", 4));
            Assert.Contains("LOOK: stove (burning: 1 log, this one 3 h 00 min left)", Acts.After(output, "click", 5));
            Assert.Contains("LOOK: stove (burning: 3 logs, this one 2 h 5", Acts.After(output, "click", 7));
            Assert.Contains("full (3 logs)", Acts.After(output, "click", 7));
            Assert.DoesNotContain("HAND:", Acts.After(output, "click", 8));       // the fourth log stays in hand
            Assert.Contains("NOTE: Let the stove's fire burn out first.", Acts.After(output, "click", 9));
            // Nine game hours are three logs of three hours each, so the stove is cold again.
            Assert.Contains("LOOK: stove (cold) / click to put the firewood in", Acts.After(output, "look 500.55 2.61 1.78"));
            Assert.Contains("WEATHER: outdoors", Acts.After(output, "go 500 -4"));
            string under = Acts.After(output, "go 498.2 -1.5");
            Assert.Contains("AT: (498.7, 2.2, -1.5)", under);                 // kept at the head-room line, 500 - 1.26
            Assert.Contains("WEATHER: indoors", under);
        }

        [Fact]
        public void StoveTakesOnlyFirewoodAndBurnsEachLogThreeHours()
        {
            var g = new GameRun();
            // The thing taken at 505 8.5 is not firewood: it is offered to the stove, then dropped
            // outside. The one from 511 8.5 is dropped on the stove top, where it is later seen as
            // a cooked fish.
            string output = g.Play("", Acts.Join(Acts.Pitch,
                Acts.Stove, "click", "go 505 8.5", "look 505 2.5 10", "take", "go 500 -1", "look 500.55 2.6 1.79", "click",
                "go 500 -4", "drop",
                "go 511 8.5", "look 511 2.24 10", "take", "go 500 -1", "look 500.55 2.95 1.7", "drop",
                Acts.Wood(0), Acts.Stove, "click", Acts.Wood(1), Acts.Stove, "click",
                "hours 1", "look 500.55 3.0 1.7", "hours 2", "look 500.55 2.6 1.8", "hours 3", "save"));
            // Empty hands, then something that is not firewood: nothing goes in, the text says what it takes.
            Assert.Contains("LOOK: stove (cold) / it takes firewood (3 logs, 3 game hours each)", Acts.After(output, Acts.Stove));
            Assert.Contains("LOOK: stove (cold) / it takes only firewood", Acts.After(output, "look 500.55 2.6 1.79"));
            Assert.DoesNotContain("HAND:", Acts.After(output, "click", 2));
            Assert.DoesNotContain("stove (burning", output.Substring(0, output.IndexOf("> go 511 8.5")));
            Assert.Contains("LOOK: stove (burning: 1 log, this one 3 h 00 min left)", Acts.After(output, "click", 3));
            // The minutes shown are those of the log now burning, which burned on while the second
            // log was fetched.
            Assert.Contains("LOOK: stove (burning: 2 logs, this one 2 h 59 min left)", Acts.After(output, "click", 4));
            // Food on the stove top cooks while it burns.
            Assert.Contains("LOOK: fish / cooked", Acts.After(output, "look 500.55 3.0 1.7"));
            Assert.Contains("LOOK: stove (burning: 1 log, this one 2 h 5", Acts.After(output, "look 500.55 2.6 1.8"));
            // One, two and three hours make six, the two logs' three hours each, so the stove has
            // gone out.
            Assert.Contains("LOOK: stove (cold)", Acts.After(output, "hours 3"));
            // A cold stove leaves no "BaseCamp.Stove" entry in the save the last action wrote.
            Assert.False(g.Save().modData.ContainsKey("BaseCamp.Stove"));
        }
    }
}
