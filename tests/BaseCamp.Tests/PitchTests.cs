using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using CampMb = BaseCamp.BaseCampPlugin.CampMb;
using Object = UnityEngine.Object;

namespace BaseCamp.Tests
{
    /// <summary>Issue 5 (choosing the tent's place, pitching it), issue 6 (the pitched tent built whole).</summary>
    [Collection("CampMb.Own")]      // with the chest's source test: both run the plug-in's meshes in this process
    public class PitchTests
    {
        // the chest bought at the Fort, carried onto island 3 (world 500, 0, 0), looking at level land 4 m north
        static readonly string[] ToCamp = { "wait 3", "buy", "go 450 -6", "go 500 -6", "look 500 2.2 -2" };
        static readonly string[] Pitch = With(ToCamp, "use", "use");

        static string[] With(string[] first, params string[] then) { return first.Concat(then).ToArray(); }

        static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        [Fact]
        public void PitchingOnOpenLandUsesUpTheChestAndRecordsThePlace()
        {
            var g = new GameRun();
            g.Play("", With(ToCamp, "use", "wait 1", "use", "save"));
            Assert.Equal(new[] { "LOOK: Press the use key to choose a place for your tent", "LOOK: Press the use key to pitch your tent here" }, g.Lines("LOOK: Press"));
            Assert.Contains("SIGN: pitch tent", g.Lines("SIGN:"));
            Assert.Contains("NOTE: Your tent is pitched.", g.Lines("NOTE:"));
            Assert.Equal("HAND: (empty)", g.Lines("HAND:").Last());
            string[] place = g.Save().modData["BaseCamp.Place"].Split(';');
            Assert.Equal(new[] { "isl", "3" }, place.Take(2));
            Assert.Equal(6, place.Length);
            // 1.9 m past the look point in the island's own frame, its door south toward the player
            Assert.Equal(0f, Number(place[2]), 2);
            Assert.Equal(2.2f, Number(place[3]), 2);
            Assert.Equal(-0.1f, Number(place[4]), 2);
            Assert.Equal(180f, Number(place[5]), 1);
        }

        [Fact]
        public void PlacingGivesTheReasonASpotIsRefusedAndUseThereKeepsTheChest()
        {
            // where to stand, where to look, and the reason the look text gives
            var spots = new[]
            {
                ("500 -6", "500 2.2 2.5", "Too far - come closer."),
                ("592 0", "594.5 2.2 0", "Too close to the water."),               // the ring round the plan off the land
                ("594 0", "596.6 2.2 0", "Not enough land here for the tent."),    // the plan itself off the land
                ("500 39", "500 3.2 45", "Too steep here - find level ground."),
                ("531.2 -7", "531.2 2.2 -3.2", "Something is in the way here (rock)."),
                ("470 12", "470 2.2 7.7", "That is someone's house - pitch it in the open."),
            };
            var actions = new List<string>(ToCamp) { "use", "wait 1" };
            // walked to looking at the sky, so each spot's look text shows after its own look
            foreach (var (at, look, _) in spots) actions.AddRange(new[] { "look 0 100 0", "go " + at, "look " + look, "wait 1" });
            actions.AddRange(new[] { "look 0 100 0", "go 596 0", "look 610 0 0", "wait 1", "use", "wait 1" });   // out to sea
            var g = new GameRun();
            string output = g.Play("", actions.ToArray());

            foreach (var (_, look, why) in spots)
            {
                int from = output.IndexOf("> look " + look + "\n", StringComparison.Ordinal);
                int to = output.IndexOf("> look 0 100 0", from, StringComparison.Ordinal);
                Assert.Contains("LOOK: " + why + "\n", output.Substring(from, to - from));
            }
            // the sign shown on open land, and gone at the first refused spot
            Assert.Equal(new[] { "SIGN: pitch tent", "SIGN: (none)" }, g.Lines("SIGN:"));
            Assert.Equal(new[] { "NOTE: Look at the ground where you want it (within 8 m)." }, g.Lines("NOTE: Look"));
            Assert.Empty(g.Lines("Your tent is pitched."));
            Assert.Equal(new[] { "HAND: Base Camp - Wall Tent" }, g.Lines("HAND:"));
        }

        [Fact]
        public void ThePitchedTentIsBuiltWithFlapsCotStoveAndPackRoll()
        {
            var g = new GameRun();
            string output = g.Play("", Acts.Join(Pitch, "look 500 3 -2.6", "go 500 -1", "look 500.55 2.6 1.78", "look 498.35 2.28 0.21", "look 498.35 2.64 1.0",
                Acts.Wood(0), "look 501 2.2 0.5", "drop", "go 503 0.5", "look 501 2.25 0.5"));
            string built = Assert.Single(g.Lines("Base Camp: your wall tent built pitched on island 3"));
            foreach (string part in new[] { "(2 canvas flaps that roll up, 1 cot - 1 bed; the tent's stove - the game's Aestrin stove (no Better Stoves) (3 parts)",
                "its chimney 0.6 m over the roof", "its fire following the wood in it (", "crackle 'stove crackle'", "chimney smoke", "one cook place", "its sizzle" })
                Assert.Contains(part, built);
            Assert.DoesNotContain("warning", output, StringComparison.OrdinalIgnoreCase);
            List<string> looks = g.Lines("LOOK:");
            foreach (string seen in new[] { "LOOK: tent flap / roll up", "LOOK: stove (cold) / ", "LOOK: Pack the tent into its chest", "LOOK: cot (bed) / click to lie down and sleep" })
                Assert.Contains(looks, l => l.StartsWith(seen, StringComparison.Ordinal));
            Assert.Contains("LOOK: firewood", Acts.After(output, "drop"));
            Assert.DoesNotContain("LOOK:", Acts.After(output, "look 501 2.25 0.5"));      // not seen through the wall from outside
        }

        [Fact]
        public void WithoutTheGamesStoveTheRestOfTheTentStands()
        {
            var g = new GameRun();
            string output = g.Play("--no-stove", With(Pitch, "look 500 3 -2.6", "go 500 -1", "look 498.35 2.64 1.0"));
            string built = Assert.Single(g.Lines("Base Camp: your wall tent built pitched on island 3"));
            Assert.EndsWith("(2 canvas flaps that roll up, 1 cot - 1 bed; no stove (none found in the game's list))", built);
            Assert.DoesNotContain("warning", output, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("LOOK: tent flap / roll up", g.Lines("LOOK:"));
            Assert.Contains("LOOK: cot (bed) / click to lie down and sleep", g.Lines("LOOK:"));
        }

        // Every triangle fronts its vertices' normal (Unity: clockwise seen from the front), and
        // every normal points away from the middle given.
        static void FacesOutward(Mesh m, Vector3 middle)
        {
            Vector3[] v = m.vertices, n = m.normals;
            int[] t = m.triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 front = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                for (int k = 0; k < 3; k++) Assert.True(Vector3.Dot(front, n[t[i + k]]) > 0f, m.name + ": triangle " + i / 3 + " backward");
            }
            for (int i = 0; i < v.Length; i++) Assert.True(Vector3.Dot(n[i], v[i] - middle) > 0f, m.name + ": normal " + i + " inward");
        }

        [Fact]
        public void CampMbMeshesHaveTheFacesTheirOutlinesAskFor()
        {
            var box = new CampMb(1f);
            box.Box(new Vector3(1f, 2f, 3f), new Vector3(0f, 0f, 0f));   // corners in either order
            Mesh b = box.Mesh("box");
            Assert.Equal(24, b.vertexCount);
            Assert.Equal(36, b.triangles.Length);
            FacesOutward(b, new Vector3(0.5f, 1f, 1.5f));

            // a pentagon, given both ways round: three triangles fronting the normal asked for, made unit
            var pentagon = Enumerable.Range(0, 5).Select(k => new Vector3(Mathf.Cos(k * 1.2566371f), 0f, Mathf.Sin(k * 1.2566371f))).ToArray();
            foreach (var outline in new[] { pentagon, pentagon.Reverse().ToArray() })
            {
                var poly = new CampMb(1f);
                poly.Poly(outline, new Vector3(0f, 3f, 0f), Vector3.right, Vector3.forward);
                Mesh p = poly.Mesh("pentagon");
                Assert.Equal(9, p.triangles.Length);
                Assert.All(p.normals, nrm => Assert.Equal(Vector3.up, nrm));
                FacesOutward(p, new Vector3(0f, -1f, 0f));
            }

            // a log of 6 sides: two triangles a side, its two ends capped (4 triangles each)
            var log = new CampMb(1f);
            log.Log(new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), 0.1f, 6);
            Mesh l = log.Mesh("log");
            Assert.Equal(6 * 4 + 2 * 6, l.vertexCount);
            Assert.Equal((6 * 2 + 2 * 4) * 3, l.triangles.Length);
            FacesOutward(l, new Vector3(1f, 0f, 0f));
        }

        [Fact]
        public void ChestMbBoardsAndTheirWornEdgesFaceOutward()
        {
            var wood = new ChestMb();
            var worn = new ChestMb();
            wood.Block(new Vector3(0f, 0f, 0f), new Vector3(1f, 0.5f, 0.6f), default(Vector2), worn);
            Mesh block = wood.Mesh("block"), edges = worn.Mesh("block edges");
            Assert.Equal(24, block.vertexCount);
            Assert.Equal(36, block.triangles.Length);
            FacesOutward(block, new Vector3(0.5f, 0.25f, 0.3f));
            // twelve edges, a strip on each of the two faces meeting there
            Assert.Equal(12 * 2 * 4, edges.vertexCount);
            Assert.Equal(12 * 2 * 6, edges.triangles.Length);
            FacesOutward(edges, new Vector3(0.5f, 0.25f, 0.3f));

            // a board, its outer face a level quad 2 cm thick: two faces, four edge faces, four worn edges
            var board = new ChestMb();
            var boardWorn = new ChestMb();
            var top = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0.3f), new Vector3(1f, 0f, 0.3f), new Vector3(1f, 0f, 0f) };
            board.Slab(top, Vector3.down, 0.02f, Vector3.right, new Vector2(0.3f, 0.7f), boardWorn);
            Mesh slab = board.Mesh("board"), slabEdges = boardWorn.Mesh("board edges");
            Assert.Equal(6 * 4, slab.vertexCount);
            Assert.Equal(6 * 6, slab.triangles.Length);
            FacesOutward(slab, new Vector3(0.5f, -0.01f, 0.15f));
            Assert.Equal(4 * 2 * 4, slabEdges.vertexCount);
            FacesOutward(slabEdges, new Vector3(0.5f, -0.01f, 0.15f));
        }

        [Fact]
        public void WhatMeshAndMakeBuildIsRecordedInOwnWhenItIsSet()
        {
            Transform parent = new GameObject("tent").transform;
            var canvas = new Material(Shader.Find("Standard"));
            var own = new List<Object>();
            try
            {
                CampMb.Own = own;
                // nothing added (a log under 1 mm adds nothing): no object, nothing recorded
                var none = new CampMb(1f);
                none.Log(Vector3.zero, new Vector3(0.0005f, 0f, 0f), 0.1f, 8);
                Assert.Null(none.Make(parent, "nothing", canvas));
                Assert.Empty(own);

                var box = new CampMb(1f);
                box.Box(Vector3.zero, Vector3.one);
                GameObject made = box.Make(parent, "crate", canvas);
                Assert.Same(parent, made.transform.parent);
                Assert.Same(canvas, made.GetComponent<MeshRenderer>().sharedMaterial);
                Mesh mesh = made.GetComponent<MeshFilter>().sharedMesh;
                Assert.Equal(new Object[] { mesh, made }, own);

                var chest = new ChestMb();
                chest.Block(Vector3.zero, Vector3.one, default(Vector2), null);
                Mesh chestMesh = chest.Mesh("chest");
                Assert.Same(chestMesh, own.Last());

                // Own unset: made as before, recorded nowhere
                CampMb.Own = null;
                Assert.NotNull(box.Make(parent, "crate again", canvas));
                chest.Mesh("chest again");
                Assert.Equal(3, own.Count);
            }
            finally
            {
                CampMb.Own = null;
            }
        }
    }
}
