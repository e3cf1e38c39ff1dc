/*
 * Tests object removal in several forms: the L key clearing ground drops and target mode outlining
 * the aimed object. The step and reset keys mark a box from three ground corners and a height, an
 * area delete takes two presses, and the host-side ServerDeleteArea check is called directly.
 * Removal state is held in the plugin's worldDeletion object, read once in the constructor.
 * TargetMode is read from it on each use so Mode only clicks the toggle when it differs. The tests
 * rely on the fixture world's drops, workbench, chest, floor, wall and cart at fixed spots.
 */
using System;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static WeltaVik.Tests.Ground;
using Object = UnityEngine.Object;

namespace WeltaVik.Tests
{
    /// <summary>DEL: removing the aimed object, ground drops and everything in a marked box.</summary>
    public sealed class DeletionTests : IClassFixture<World>
    {
        readonly HostRunner run;
        readonly object deletion;
        public DeletionTests(World w) { run = w.Run; deletion = Mod.Get(run.Plugin, "worldDeletion"); }

        bool TargetMode => Mod.Get<bool>(deletion, "TargetMode");
        /// <summary>
        /// Returns the first live object with exactly this name, or null when there is none, which
        /// the removal asserts rely on.
        /// </summary>
        static GameObject Find(string name) => Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        // Target mode as set on the Object removal page, the menu closed again.
        void Mode(bool on)
        {
            Mod.Open(run, "Building", "Object removal");
            // The checkbox flips the mode, so it is clicked only when the current mode differs
            // from the wanted one.
            if (TargetMode != on) run.Click("Enable object removal");
            Mod.Close(run);
        }

        // Marks A, B and C on the ground and the height by aiming over the middle.
        void Mark(Vector3 a, Vector3 b, Vector3 c, float height)
        {
            // Each ground corner is aimed at in order A, B, C and marked with the step chord.
            foreach (Vector3 p in new[] { a, b, c }) { run.AimAt(p); run.Press("LeftAlt+LeftShift+Mouse0"); }
            // The height mark is aimed above the middle of diagonal A–C: for A (-10, -12), C (-4,
            // -8) and height 4 that is (-7, 4, -10) over ground level.
            run.AimAt((a + c) * .5f + Vector3.up * height); run.Press("LeftAlt+LeftShift+Mouse0");
        }

        [Fact]
        public void DEL1_L_twice_deletes_the_drops_around_me()
        {
            Mod.Close(run);
            Vector3 me = Player.m_localPlayer.transform.position;
            // Counts drops within 10 m of where the player stood at the start; the fixture must
            // supply at least one.
            Func<int> drops = () => Object.FindObjectsOfType<ItemDrop>().Count(d => Vector3.Distance(d.transform.position, me) <= 10f);
            int n = drops();
            Assert.True(n >= 1);
            run.Press("L");
            // The first L only asks, and the prompt carries the count n taken before any removal.
            Assert.StartsWith("Delete ground items within 10 m (" + n + ")?", Mod.Toast(run));
            run.Press("L"); run.Frames(1);
            Assert.Equal(0, drops());
            Assert.Equal("Ground items removed: " + n + "; skipped: 0", Mod.Toast(run));
        }

        [Fact]
        public void DEL2_target_mode_outlines_the_aimed_object_until_turned_off()
        {
            // Turning the mode off and on again guarantees a real switch, so the enabled toast
            // belongs to this test.
            Mode(false); Mode(true);
            Assert.Equal("Object removal mode enabled.", Mod.Toast(run));
            Vector3 bench = Find("piece_workbench(Clone)").transform.position;
            // Two frames pass so the outline can follow the new aim.
            run.AimAt(bench + Vector3.up * .5f); run.Frames(2);
            GameObject fill = (GameObject)Mod.Get(Mod.Get(deletion, "targetFill"), "root");
            Assert.True(fill.activeSelf);
            // The outline mesh must enclose the very point aimed at on the workbench.
            Assert.True(fill.GetComponent<MeshFilter>().sharedMesh.bounds.Contains(bench + Vector3.up * .5f));
            Mode(false);
            Assert.False(fill.activeSelf);
        }

        [Fact]
        public void DEL3_the_delete_key_twice_removes_the_aimed_object()
        {
            Mode(true);
            GameObject chest = Find("piece_chest_wood(Clone)");
            run.AimAt(chest.transform.position + Vector3.up * .4f);
            // The first press only asks, with a 30 second window for the second.
            run.Press("LeftShift+Mouse0");
            Assert.Equal("Delete \"piece_chest_wood\"? Press again within 30 seconds.", Mod.Toast(run));
            run.Press("LeftShift+Mouse0"); run.Frames(1);
            Assert.Null(Find("piece_chest_wood(Clone)"));
            Assert.Equal("Object removed: piece_chest_wood", Mod.Toast(run));
        }

        [Fact]
        public void DEL4_the_step_key_marks_A_B_C_and_height_and_the_reset_key_clears_them()
        {
            Mode(true);
            Vector3 a = G(-10f, -12f), b = G(-4f, -12f), c = G(-4f, -8f);
            Mark(a, b, c, 4f);
            Assert.Equal("Height set. Area ready for removal. (4/4)", Mod.Toast(run));
            // Markers are checked after a 1.5 s wait.
            run.Wait(1.5f);
            Assert.True(Vector3.Distance(Find("Hackheim_Delete_A").transform.position, a) < .3f);
            Assert.True(Vector3.Distance(Find("Hackheim_Delete_C").transform.position, c) < .3f);
            Assert.NotNull(Find("Hackheim_Delete_H"));
            // The reset chord must remove the corner and height markers and send marking back to
            // corner A.
            run.Press("LeftShift+Mouse1"); run.Wait(1.5f);
            Assert.Equal("Deletion area cleared. Mark corner A.", Mod.Toast(run));
            Assert.Null(Find("Hackheim_Delete_A"));
            Assert.Null(Find("Hackheim_Delete_H"));
        }

        [Fact]
        public void DEL5_Delete_area_twice_removes_what_stands_in_the_box_and_nothing_else()
        {
            Mode(true);
            // The box spans x 6.5 to 11.5 and z -2.5 to 1.5 with height 4, holding the fixture's
            // three pieces there while the workbench lies outside it.
            Mark(G(6.5f, -2.5f), G(11.5f, -2.5f), G(11.5f, 1.5f), 4f);
            Mod.Open(run, "Building", "Object removal");
            run.Click("Delete area (press twice)");
            Assert.StartsWith("Delete objects in the area: 3.", Mod.Toast(run));
            run.Click("Delete area (press twice)"); run.Frames(1);
            Assert.Equal("Objects removed: 3", Mod.Status(run));
            Assert.Null(Find("wood_floor(Clone)"));
            Assert.Null(Find("woodwall(Clone)"));
            Assert.NotNull(Find("piece_workbench(Clone)"));
        }

        [Fact]
        public void The_host_refuses_a_bad_or_too_distant_area_and_removes_a_good_one()
        {
            Func<Vector3, Vector3, Vector3, float, string> area = (a, b, c, h) =>
                (string)Mod.Call(Mod.Type("WorldDeletionTools"), "ServerDeleteArea", Vector3.zero, a, b, c, h);
            Vector3 x = new Vector3(-8f, 0f, 2f), y = new Vector3(-4f, 0f, 2f), z = new Vector3(-4f, 0f, 6f);
            // Each of these is refused: B only 0.3 m from A, B equal to C, a height of 0.5 or 61,
            // and a NaN coordinate.
            Assert.Equal("DENIED: invalid deletion region", area(x, x + Vector3.right * .3f, z, 4f));
            Assert.Equal("DENIED: invalid deletion region", area(x, y, y, 4f));
            Assert.Equal("DENIED: invalid deletion region", area(x, y, z, .5f));
            Assert.Equal("DENIED: invalid deletion region", area(x, y, z, 61f));
            Assert.Equal("DENIED: invalid deletion region", area(x, y, new Vector3(float.NaN, 0f, 0f), 4f));
            // All three marks lie within 100 m, the box's fourth corner does not.
            Assert.Equal("DENIED: region reaches past 100 m", area(new Vector3(-30f, 0f, 90f), new Vector3(30f, 0f, 90f), new Vector3(0f, 0f, 99f), 4f));
            // The same triangle moved 40 m to negative z holds nothing, which gets its own
            // refusal.
            Assert.Equal("DENIED: nothing to remove in region", area(x + Vector3.back * 40f, y + Vector3.back * 40f, z + Vector3.back * 40f, 4f));
            // At ground level the triangle holds the cart, so exactly one object goes.
            Assert.Equal("OK: region objects removed 1; failed=0; remaining=0", area(G(-8f, 2f), G(-4f, 2f), G(-4f, 6f), 4f));
            run.Frames(1);
            Assert.Null(Find("Cart(Clone)"));
        }
    }
}
