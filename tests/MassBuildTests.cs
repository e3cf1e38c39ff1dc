/*
 * Drives the mod's mass-build planner through the HostRunner that the World fixture shares across
 * the class. Each test moves the player, opens the building page by clicking its controls, and
 * sets shape, piece and sliders. It aims the camera and clicks the capture buttons to place
 * corners, then runs frames before checking piece counts, marker objects, GUI control texts and
 * the mod's status and toast strings. The world and the planner's settings carry over from one
 * test to the next in whatever order xUnit runs them, so counts are taken as differences from a
 * before value and each test plans on its own coordinates. The guest test starts a host and a
 * guest of its own.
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
    /// <summary>MB: the mass-build planner. Each test plans on its own strip of ground.</summary>
    public sealed class MassBuildTests : IClassFixture<World>
    {
        readonly HostRunner run;
        readonly object mass;
        /// <summary>
        /// xUnit builds the class again for each test, so this reads the planner once per test, but
        /// from the same plug-in and world every time.
        /// </summary>
        public MassBuildTests(World w) { run = w.Run; mass = Mod.Get(run.Plugin, "massBuildPlanner"); }

        /// <summary>
        /// Read afresh on each use, so it shows the state after the latest frames.
        /// </summary>
        bool Armed => Mod.Get<bool>(mass, "ModeEnabled");
        /// <summary>
        /// Counts every clone in the scene, including those left by earlier tests, which is why
        /// tests compare with a count taken first.
        /// </summary>
        static int Count(string id) => Object.FindObjectsOfType<Piece>().Count(p => p.name == id + "(Clone)");
        /// <summary>
        /// Gives null when no object has the name, which MB2 relies on after Clear.
        /// </summary>
        static GameObject Marker(string name) => Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        // The page with the mode on, a piece of the shape chosen and corners A and B at the
        // ground; the player stands 6 m south of A's and B's middle.
        void Plan(string shape, string piece, Vector3 a, Vector3 b, float pitch = 2f)
        {
            Vector3 mid = (a + b) * .5f;
            run.MovePlayer(G(mid.x, mid.z - 6f));
            Mod.Open(run, "Building", "Mass building");
            // The mode may still be on from an earlier test, so the button is clicked only when it
            // is off.
            if (!Armed) run.Click("ENABLE mass building");
            run.Click(shape); run.Click(piece);
            // Put back to 0 so that a rotation left by MB3 does not turn this plan.
            run.SetSlider("Selection rotation", 0f);
            // Floors take their spacing from the X and Z fields instead, as MB4 and MB8 set them.
            if (shape != "Floor") run.SetSlider("Pitch", pitch);
            run.AimAt(a); run.Click("A at crosshair");
            run.AimAt(b); run.Click("B at crosshair");
        }

        /// <summary>
        /// The first click only asks for confirmation and the second acts. The wait then lets the
        /// queued pieces be placed over frames.
        /// </summary>
        void Twice(string button, float wait) { run.Click(button); run.Click(button); run.Wait(wait); }
        const string Build = "BUILD PLANNED PIECES (CONFIRM TWICE)", Undo = "UNDO LAST MASS BUILD (CLICK TWICE)", Redo = "REDO UNDONE BUILD (CONFIRM TWICE)";

        [Fact]
        public void MB1_F9_turns_mass_building_on_and_off()
        {
            Mod.Close(run);
            // Turns the mode off first when an earlier test left it on, so the next press is known
            // to turn it on.
            if (Armed) { run.Press("F9"); run.Frames(2); }
            run.Press("F9"); run.Frames(2);
            Assert.True(Armed);
            Assert.Equal("Mass building mode enabled.", Mod.Toast(run));
            run.Press("F9"); run.Frames(2);
            Assert.False(Armed);
            Assert.Equal("Mass building mode disabled.", Mod.Toast(run));
        }

        [Fact]
        public void MB2_A_and_B_set_the_corners_with_their_runes_and_Clear_drops_them()
        {
            // An 8 m wall at the default pitch of 2 m gives 8 / 2 + 1 = 5 columns, the 5 pieces in
            // the preview text below.
            Vector3 a = G(-30f, -10f), b = G(-22f, -10f);
            Plan("Wall", "Wood wall", a, b);
            // At 1/30 s a frame, 1.5 s is 45 frames.
            run.Wait(1.5f);
            Assert.Equal("Corner B captured.", Mod.Status(run));
            Assert.Contains(Engine.Controls, c => c.Text == "Preview: 5 pieces. Use only compatible building prefabs.");
            Assert.True(Vector3.Distance(Marker("Hackheim_Mass_Point_A").transform.position, a) < .3f);
            Assert.True(Vector3.Distance(Marker("Hackheim_Mass_Point_B").transform.position, b) < .3f);
            run.Click("Clear"); run.Wait(1.5f);
            Assert.Contains(Engine.Controls, c => c.Text == "Preview: 0 pieces. Use only compatible building prefabs.");
            Assert.Null(Marker("Hackheim_Mass_Point_A"));
            Assert.Null(Marker("Hackheim_Mass_Point_B"));
        }

        [Fact]
        public void MB3_Rotate_selection_turns_the_plan_15_degrees_about_its_middle()
        {
            Vector3 a = G(-30f, 10f), b = G(-22f, 10f), mid = (a + b) * .5f;
            Plan("Wall", "Wood wall", a, b);
            run.Click("Rotate selection +15° (button)"); run.Wait(1.5f);
            Assert.Equal("Selection rotated: 15°", Mod.Toast(run));
            // a − mid is (−4, 0, 0), turned 15° about the vertical axis and added back to the
            // middle.
            Vector3 turned = mid + Quaternion.Euler(0f, 15f, 0f) * (a - mid);
            Assert.True(Vector3.Distance(Marker("Hackheim_Mass_Point_A").transform.position, turned) < .3f);
        }

        [Fact]
        public void MB4_BUILD_twice_places_the_planned_walls_and_shows_the_material_estimate()
        {
            Plan("Wall", "Wood wall", G(-30f, 30f), G(-22f, 30f));
            // The estimate for the 5 planned walls reads 10 wood; what follows "/ " is not
            // checked.
            Assert.Contains(Engine.Controls, c => c.Kind == "TextArea" && c.Text.Contains("Wood: 10 / "));
            int before = Count("woodwall");
            run.Click(Build);
            // Nothing is placed after the first click; only the status asks for the second.
            Assert.Equal("Confirm placing 5 pieces: click again within 10 seconds.", Mod.Status(run));
            run.Click(Build); run.Wait(1f);
            Assert.Equal(before + 5, Count("woodwall"));
            Assert.Equal("Placed: 5, skipped: 0", Mod.Status(run));
        }

        [Fact]
        public void MB4_a_line_or_floor_over_80_columns_is_flagged_and_never_built()
        {
            // Issue 14: 50 m at 0.5 m is 101 columns; a floor at 0.25 m pitch is 200.
            Plan("Wall", "Wood wall", G(-25f, -30f), G(25f, -30f), .5f);
            int walls = Count("woodwall");
            Assert.Contains(Engine.Controls, c => c.Text == "OVER 4096 PIECES: placement is blocked.");
            // Both confirmations are still given, to show that the block holds through the confirm
            // step.
            Twice(Build, 1f);
            Assert.Equal(walls, Count("woodwall"));
            Assert.StartsWith("Plan exceeds 4096 pieces", Mod.Toast(run));
            // The corners stay; only the shape and piece change, and the spacing comes from the
            // typed X and Z.
            run.Click("Floor"); run.Click("Wood floor");
            run.Type("X", "0.25"); run.Type("Z", "0");
            int floors = Count("wood_floor");
            Assert.Contains(Engine.Controls, c => c.Text == "OVER 4096 PIECES: placement is blocked.");
            Twice(Build, 1f);
            Assert.Equal(floors, Count("wood_floor"));
            // X is put back to 0 so that later floor plans do not keep the 0.25 m spacing.
            run.Type("X", "0");
        }

        [Fact]
        public void MB5_UNDO_twice_removes_the_last_build()
        {
            int before = Count("woodwall");
            Plan("Wall", "Wood wall", G(-30f, 50f), G(-22f, 50f));
            Twice(Build, 1f);
            Assert.Equal(before + 5, Count("woodwall"));
            Twice(Undo, 1.5f);
            Assert.Equal(before, Count("woodwall"));
            Assert.Equal("Destroy requests: 5; skipped: 0", Mod.Status(run));
        }

        [Fact]
        public void MB6_REDO_twice_rebuilds_the_undone_pieces()
        {
            int before = Count("woodwall");
            Plan("Wall", "Wood wall", G(-30f, 70f), G(-22f, 70f));
            Twice(Build, 1f); Twice(Undo, 1.5f);
            Assert.Equal(before, Count("woodwall"));
            Twice(Redo, 1f);
            Assert.Equal(before + 5, Count("woodwall"));
        }

        [Fact]
        public void MB7_Stop_remaining_pieces_keeps_the_placed_ones_and_places_no_more()
        {
            int before = Count("woodwall");
            // 20 m at 0.5 m pitch is 41 columns; with 16 rows the plan holds 656 pieces, far more
            // than half a second of frames places.
            Plan("Wall", "Wood wall", G(30f, -30f), G(50f, -30f), .5f);
            run.SetSlider("Rows", 16f);
            Twice(Build, .5f);
            run.Click("Stop remaining pieces");
            Assert.Equal("Queue stopped. Already placed pieces remain.", Mod.Status(run));
            int placed = Count("woodwall") - before;
            // At least one piece must be placed and at least one left over, so the stop really cut
            // the queue short.
            Assert.InRange(placed, 1, 41 * 16 - 1);
            run.Wait(1f);
            // A further second of frames adds nothing, so the stopped queue does not resume.
            Assert.Equal(placed, Count("woodwall") - before);
            // Rows goes back to 1 because later tests reuse the planner's settings.
            run.SetSlider("Rows", 1f);
        }

        [Fact]
        public void MB8_a_floor_plan_shows_its_corner_runes_and_a_ghost_of_every_tile()
        {
            // 44 × 44 tiles at 0.5 m: 1,936 ghosts, 69,696 vertices, past 16-bit indices (issue 13).
            Plan("Floor", "Wood floor", G(30f, 10f), G(51.8f, 31.8f));
            run.Type("X", "0.5"); run.Type("Z", "0.5"); run.Wait(1f);
            Assert.Contains(Engine.Controls, c => c.Text == "Preview: 1936 pieces. Use only compatible building prefabs.");
            Assert.NotNull(Marker("Hackheim_Mass_Point_A"));
            Assert.NotNull(Marker("Hackheim_Mass_Point_B"));
            // Reads the planner's floorGhosts object and its root object by field name; all tile
            // ghosts sit in one mesh on that object.
            GameObject ghost = (GameObject)Mod.Get(Mod.Get(mass, "floorGhosts"), "root");
            Mesh mesh = ghost.GetComponent<MeshFilter>().sharedMesh;
            Assert.True(ghost.activeSelf);
            // 36 vertices a tile, so the count is tied to the 1936 tiles in the preview.
            Assert.Equal(1936 * 36, mesh.vertexCount);
            Assert.NotEmpty(mesh.triangles);
            run.Type("X", "0"); run.Type("Z", "0");
        }
    }

    /// <summary>MB on a guest: a start of its own, apart from the shared single-player world.</summary>
    public sealed class MassBuildGuestTests
    {
        [Fact]
        public void MB5_a_guests_Undo_button_is_enabled()
        {
            // Issue 12: a guest's builds are tracked by the host, so the guest may always ask.
            int port = Guest.FreePort();
            // using var disposes in reverse order, so the guest closes before the host when the
            // test ends.
            using var host = HostRunner.Start("host", port: port, playerName: "Hosty");
            World.Dismiss(host);
            using var guest = new Guest(host, port, "Gus");
            guest.Do("press F1"); guest.Wait(0.5f);
            guest.Do("click Building"); guest.Do("click Mass building");
            // Single throws unless exactly one line of the guest's GUI dump names the undo button.
            string undo = guest.Do("gui").Single(l => l.Contains("UNDO LAST MASS BUILD"));
            // The dump marks a disabled control with "(disabled)"; its absence means the guest's
            // button can be clicked.
            Assert.DoesNotContain("(disabled)", undo);
        }
    }
}
