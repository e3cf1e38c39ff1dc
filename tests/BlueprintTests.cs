/*
 * Drives the blueprint page of the mod through a HostRunner the way a player would: it clicks
 * named GUI controls, presses keys and aims at ground points from G. It then checks status lines,
 * toasts, GUI text, files in the blueprint folder and the pieces found in the scene. The helpers
 * write .ampbp files as a header line, a BASIS line and one tab-separated line per part, load them
 * through the library list, set toggles to a wanted state and confirm Paste with a second click.
 * Every test shares one World fixture, so each paste goes to its own ground point and pieces are
 * counted only within a radius of it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static WeltaVik.Tests.Ground;
using Object = UnityEngine.Object;

namespace WeltaVik.Tests
{
    /// <summary>BP: blueprints: capture, the .ampbp library, the crosshair preview, paste, undo and redo.</summary>
    public sealed class BlueprintTests : IClassFixture<World>
    {
        /// <summary>
        /// The fixture's runner is shared by every test in the class, so files and pasted pieces
        /// from one test remain in the world for the next.
        /// </summary>
        readonly HostRunner run;
        public BlueprintTests(World w) { run = w.Run; }

        /// <summary>
        /// Every file the tests write, load, save, archive or export lives in this folder under the
        /// BepInEx config path.
        /// </summary>
        static string Dir => Path.Combine(BepInEx.Paths.ConfigPath, "EvroNex_Blueprints");
        /// <summary>
        /// The prefab id is Base64 of its UTF-8 bytes, followed by x, y, z and the four values 0 0
        /// 0 1. InvariantCulture keeps the dot as the decimal mark, so Part("wood_floor", -1f,
        /// .75f, 0f) ends in "\t-1\t0.75\t0\t0\t0\t0\t1", which the v1 test later rewrites with
        /// commas.
        /// </summary>
        static string Part(string id, float x, float y, float z) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(id)) + string.Format(CultureInfo.InvariantCulture, "\t{0}\t{1}\t{2}\t0\t0\t0\t1", x, y, z);
        // A v2 file: two floors side by side and a wall on the first (3 × 2 Wood).
        static readonly string[] House = { "EVRONEX-BLUEPRINT\t2", "BASIS\t1\t0\t0\t0\t1",
            Part("wood_floor", -1f, .75f, 0f), Part("wood_floor", 1f, .75f, 0f), Part("woodwall", -1f, 1.75f, -1f) };
        /// <summary>
        /// Header, BASIS and the two floors, without the wall, so loading it reports 2 pieces.
        /// </summary>
        static readonly string[] Floors = House.Take(4).ToArray();

        /// <summary>
        /// The folder is created first, so the first write on a fresh config works, and an existing
        /// file of that name is overwritten.
        /// </summary>
        static void Write(string name, params string[] lines) { Directory.CreateDirectory(Dir); File.WriteAllLines(Path.Combine(Dir, name + ".ampbp"), lines); }

        /// <summary>As a player does: the library list is refreshed, the row picked and loaded.</summary>
        void Load(string name, params string[] lines)
        {
            // With no lines given, the file already in the folder under that name is loaded.
            if (lines.Length > 0) Write(name, lines);
            Mod.Open(run, "Building", "Blueprints");
            // Refresh list has to come first, or a file that was just written has no row button to
            // click.
            run.Click("Refresh list"); run.Click(name); run.Click("Load selected");
        }

        void Toggle(string text, bool on)
        {
            // The first toggle whose text contains the fragment is read, and it is clicked only
            // when its Value differs, so asking for the state it already has changes nothing.
            if ((bool)Engine.Controls.First(c => c.Kind == "Toggle" && c.Text.Contains(text)).Value != on) run.Click(text);
        }

        /// <summary>Placement mode on with the preview at the crosshair (menu open on the page).</summary>
        void Preview(Vector3 at, bool foundation = false)
        {
            // Foundation levelling is set on every call, so a setting left by an earlier test
            // doesn't carry into this paste.
            Toggle("Level foundation", foundation);
            Toggle("Enable: preview and crosshair placement", true);
            // The 0.3 s wait gives the preview time to follow the new aim before positions are
            // read.
            run.AimAt(at); run.Wait(0.3f);
        }

        /// <summary>
        /// The first click only asks for confirmation (see BP9) and the second one starts the
        /// paste.
        /// </summary>
        void Paste() { run.Click("Paste (click twice)"); run.Click("Paste (click twice)"); }

        /// <summary>
        /// Only x and z are compared, because pieces and markers sit at terrain height. For
        /// example, (1, 5, 2) against (1.3, 0, 2.3) gives about 0.42, which is below 0.5, so they
        /// count as near.
        /// </summary>
        static bool Near(Vector3 p, Vector3 q, float r = .5f) => new Vector2(p.x - q.x, p.z - q.z).magnitude < r;
        /// <summary>
        /// Counts every Piece in the scene within the horizontal radius. The default of 4 m covers
        /// the House's parts, which lie about a metre around the paste point.
        /// </summary>
        static int PiecesNear(Vector3 c, float r = 4f) => Object.FindObjectsOfType<Piece>().Count(p => Near(p.transform.position, c, r));

        /// <summary>
        /// Returns null when no object has that name, which the tests use to check that markers and
        /// previews were removed.
        /// </summary>
        static GameObject Shown(string name) => Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        /// <summary>
        /// In copying mode a shift-click at the aimed point marks the next corner.
        /// </summary>
        void Step(Vector3 at) { run.AimAt(at); run.Press("LeftShift+Mouse0"); }

        [Fact]
        public void BP1_Copy_mode_toggles_with_its_key_and_resets_the_corners()
        {
            // The menu is closed again so that F8 and the shift-click reach the world rather than
            // the window.
            Mod.Open(run, "Building", "Blueprints"); Mod.Close(run);
            run.Press("F8");
            Assert.Contains("Copy mode enabled", Mod.Toast(run));
            Step(G(7f, -2f));
            Assert.Contains("Corner A set", Mod.Toast(run));
            run.Press("F8");
            Assert.Contains("Copy mode disabled", Mod.Toast(run));
            // The third press turns copying back on. The page must then show no corners, although
            // Corner A was set before copying was disabled.
            run.Press("F8");
            Mod.Open(run, "Building", "Blueprints");
            Assert.Equal(true, Engine.Controls.First(c => c.Text != null && c.Text.Contains("Enable copying mode")).Value);
            Assert.Contains("A: —     B: —", run.Gui());
            Toggle("Enable copying mode", false);
        }

        [Fact]
        public void BP2_Capture_marks_A_B_C_and_height_on_the_floor_and_copies_the_pieces_inside()
        {
            Mod.Open(run, "Building", "Blueprints"); Toggle("Enable copying mode", true); Mod.Close(run);
            // The stand-in world's two floors and the wall at (8..10, 0 / -1), nothing else in the box.
            Step(G(6.5f, -2.5f)); Step(G(11.5f, -2.5f)); Step(G(11.5f, 1.5f));
            // The fourth step sets the height, aimed 4 m above a point inside the marked box.
            Step(G(9f, -0.5f) + Vector3.up * 4f);
            Assert.Contains("Ready to copy", Mod.Toast(run));
            Mod.Open(run, "Building", "Blueprints");
            Assert.Contains("Selection follows the building floor plane.", run.Gui());
            run.Click("Copy building");
            Assert.Equal("Captured pieces: 3", Mod.Status(run));
            Assert.Contains("Pieces: 3", run.Gui());
            Toggle("Enable copying mode", false);
        }

        [Fact]
        public void BP3_Clear_selection_drops_the_marked_corners()
        {
            Mod.Open(run, "Building", "Blueprints"); Toggle("Enable copying mode", true); Mod.Close(run);
            Step(G(6f, -6f)); Step(G(10f, -6f));
            Mod.Open(run, "Building", "Blueprints");
            // Two marked corners move the step counter on to corner C, 3 of 4.
            Assert.Contains("Step: Corner C: width (3/4)", run.Gui());
            run.Click("Clear selection");
            Assert.Contains("Selection cleared", Mod.Toast(run));
            Assert.Contains("Step: Corner A (1/4)", run.Gui());
            Assert.Contains("A: —     B: —     C: —", run.Gui());
            Toggle("Enable copying mode", false);
        }

        [Fact]
        public void BP4_Save_writes_the_blueprint_file_under_the_cleaned_name()
        {
            Load("tbp_src", House);
            // The typed name comes back as "tbpsave 4": the slash and colon are dropped and the
            // space is kept.
            run.Type("Name", "tbp/save: 4"); run.Click("Save");
            string file = Path.Combine(Dir, "tbpsave 4.ampbp");
            Assert.Equal("Blueprint saved: tbpsave 4", Mod.Status(run));
            // The saved file matches the loaded House line for line, BASIS line included.
            Assert.Equal(House, File.ReadAllLines(file));
            // Saving also refreshes the library list, so the new name appears as a row button.
            Assert.Contains(run.Gui().Split('\n'), l => l.StartsWith("Button \"tbpsave 4\""));
        }

        [Fact]
        public void BP5_Load_picks_a_blueprint_from_the_library_list()
        {
            Load("tbp_five", Floors);
            Assert.Equal("Loaded pieces: 2", Mod.Status(run));
            Assert.Contains("Pieces: 2", run.Gui());
            // This button reports the folder path in the status line.
            run.Click("Blueprint directory");
            Assert.Equal(Dir, Mod.Status(run));
        }

        [Fact]
        public void BP6_Delete_needs_two_clicks_and_archives_the_file()
        {
            Write("tbp_del", House);
            Mod.Open(run, "Building", "Blueprints");
            run.Click("Refresh list"); run.Click("tbp_del");
            run.Click("Delete selected (click twice)");
            // The first click only arms the delete, so the file must still exist.
            Assert.Contains("Click Delete again within 10s: tbp_del", Mod.Status(run));
            Assert.True(File.Exists(Path.Combine(Dir, "tbp_del.ampbp")));
            run.Click("Delete selected (click twice)");
            Assert.False(File.Exists(Path.Combine(Dir, "tbp_del.ampbp")));
            // The second click moves the file to a name with a ".deleted-" suffix instead of
            // removing it, and its row leaves the list.
            Assert.Single(Directory.GetFiles(Dir, "tbp_del.ampbp.deleted-*"));
            Assert.DoesNotContain(Engine.Controls, c => c.Kind == "Button" && c.Text == "tbp_del");
        }

        [Fact]
        public void BP7_Placement_mode_preview_follows_the_crosshair_and_the_height_offset()
        {
            Load("tbp_house", House);
            Preview(G(-10f, 12f));
            // The same Transform is read again after the aim moves, so the check passes only if
            // the preview object is moved rather than rebuilt.
            Transform ghost = Shown("Hackheim_Blueprint_Combined_3D_Preview").transform;
            Assert.True(Near(ghost.position, G(-10f, 12f)));
            run.AimAt(G(-14f, 18f)); run.Wait(0.3f);
            Assert.True(Near(ghost.position, G(-14f, 18f)));
            // Mended slip: the typed height moves the preview before any Paste press.
            float y = ghost.position.y;
            run.Type("Height offset (m)", "3"); run.Wait(0.3f);
            // Compared to 2 decimals. Typing 3 must lift the preview by 3 m without any paste.
            Assert.Equal(y + 3f, ghost.position.y, 2);
            // The offset is set back to 0 so that later pastes land at ground height.
            run.Type("Height offset (m)", "0");
            Mod.Close(run);
            // With the menu closed, this key combination leaves placement mode and the preview
            // object is removed.
            run.Press("LeftControl+F11");
            Assert.Null(Shown("Hackheim_Blueprint_Combined_3D_Preview"));
        }

        [Fact]
        public void BP8_Rotate_turns_the_preview_by_the_step_and_by_drag()
        {
            Load("tbp_floors", Floors);
            Preview(G(-10f, 12f));
            run.Click("90°"); Mod.Close(run);
            // Size of the first category's ghost mesh. The two floors lie side by side along x, so
            // before any turn the mesh is wider in x than in z.
            Func<Vector3> size = () => Shown("BlueprintGhostCategory_0").GetComponent<MeshFilter>().sharedMesh.bounds.size;
            Assert.True(size().x > size().z);
            // After one 90° step the long side lies along z. The two frames let the mesh rebuild.
            run.Press("LeftAlt+RightArrow"); run.Frames(2);
            Assert.True(size().x < size().z);
            // Drag: 20 px of mouse movement turn by 2 × 3.5°.
            Engine.MousePosition = new Vector3(100f, 100f, 0f);
            run.Hold("LeftShift+Mouse1");
            // A 20 px move while holding turns by 7°, so 90° + 7° gives the "97°" label.
            Engine.MousePosition = new Vector3(120f, 100f, 0f); run.Frames(1);
            run.Release("LeftShift+Mouse1");
            Mod.Open(run, "Building", "Blueprints");
            Assert.Contains("Label \"97°\"", run.Gui());
            // The rotation settings are changed again before the test ends, so other tests don't
            // start from the turned preview.
            run.Click("0°"); run.Click("30°");
        }

        [Fact]
        public void BP9_Paste_needs_two_clicks_and_levels_the_foundation_first()
        {
            Vector3 at = G(-20f, 14f);
            // The height difference across 1.6 m in z, measured before the paste. It must exceed
            // 0.03 to show the ground was sloped before the levelling.
            float slope = G(-20f, 13.2f).y - G(-20f, 14.8f).y;
            Load("tbp_house", House);
            Preview(at, foundation: true);
            run.Click("Paste (click twice)");
            Assert.Contains("Confirm placement", Mod.Status(run));
            // Nothing is placed after the first click alone.
            Assert.Equal(0, PiecesNear(at));
            run.Click("Paste (click twice)");
            // The 10 s wait covers both the foundation job and the piece placement.
            run.Wait(10f);
            Assert.Equal(3, PiecesNear(at));
            Assert.Contains("Complete. Pieces: 3", Mod.Status(run));
            Assert.True(Math.Abs(slope) > .03f);
            // After the paste, both sample points have the same height to 2 decimals.
            Assert.Equal(G(-20f, 13.2f).y, G(-20f, 14.8f).y, 2);
        }

        [Fact]
        public void BP10_Stop_cancels_the_paste_while_the_foundation_job_goes_on()
        {
            Vector3 at = G(-22f, -8f);
            Load("tbp_house", House);
            Preview(at, foundation: true);
            Paste();
            // With levelling on, the paste first reports that it is preparing the foundation.
            Assert.Equal("Preparing foundation...", Mod.Status(run));
            run.Click("Stop");
            Assert.Contains("Paste cancelled; terrain job may continue.", Mod.Status(run));
            run.Wait(10f);
            Assert.Equal(0, PiecesNear(at));
            // No piece is placed, yet the ground is still levelled, because Stop ends only the
            // paste and not the terrain job.
            Assert.Equal(G(-22f, -8.8f).y, G(-22f, -7.2f).y, 2);
        }

        [Fact]
        public void BP10_Stop_current_paste_is_clickable_while_pieces_are_placed()
        {
            Vector3 at = G(22f, 20f);
            // Header and BASIS followed by 24 floors on a 6 × 4 grid, x from -5 to 5 and z from -3
            // to 3 in steps of 2. For example, i = 23 gives i % 6 = 5, so x = 5, and i / 6 = 3, so
            // z = 3. The farthest part is about 5.8 m from the centre, inside the 9 m count
            // radius.
            Load("tbp_grid", House.Take(2).Concat(Enumerable.Range(0, 24).Select(i => Part("wood_floor", i % 6 * 2f - 5f, .75f, i / 6 * 2f - 3f))).ToArray());
            Preview(at);
            // After 0.6 s the placement is still running, so Stop has pieces left to cancel.
            Paste(); run.Wait(0.6f);
            // Mended slip: the button used to be drawn only while it was disabled.
            Assert.Contains(Engine.Controls, c => c.Text == "Stop current paste" && c.Enabled);
            run.Click("Stop current paste");
            Assert.Contains("Placement stopped. Use Undo", Mod.Status(run));
            int placed = PiecesNear(at, 9f);
            run.Wait(2f);
            // Some pieces but not all 24 are in place, and a count that stays the same 2 s later
            // shows the placement really stopped.
            Assert.InRange(placed, 1, 23);
            Assert.Equal(placed, PiecesNear(at, 9f));
        }

        [Fact]
        public void BP11_Undo_removes_the_last_paste_after_a_second_press()
        {
            Vector3 at = G(24f, 4f);
            Load("tbp_house", House);
            Preview(at); Paste(); run.Wait(2f);
            Assert.Equal(3, PiecesNear(at));
            // A paste whose auto foundation is over 50 m is cancelled and leaves this one's undo.
            Load("tbp_wide", House.Take(2).Concat(new[] { Part("wood_floor", -26f, .75f, 0f), Part("wood_floor", 26f, .75f, 0f) }).ToArray());
            Preview(at, foundation: true); Paste();
            Assert.StartsWith("Auto foundation exceeds 50m", Mod.Toast(run));
            // Levelling is turned off again so that it doesn't carry into later pastes.
            Toggle("Level foundation", false);
            run.Click("Undo paste (2 presses)");
            Assert.Contains("Undo last blueprint paste (3 pieces)?", Mod.Toast(run));
            // The first press only asks, and all three pieces are still standing.
            Assert.Equal(3, PiecesNear(at));
            run.Click("Undo paste (2 presses)"); run.Wait(2f);
            Assert.Equal(0, PiecesNear(at));
            Assert.Contains("Destroy requests: 3; skipped: 0", Mod.Status(run));
        }

        [Fact]
        public void BP12_Redo_puts_the_undone_paste_back_in_place()
        {
            Vector3 at = G(-4f, 20f);
            Load("tbp_house", House);
            Preview(at); Paste(); run.Wait(2f);
            // Names and positions of the pieces within 4 m, sorted and joined, so the comparison
            // doesn't depend on the order in which they are found.
            Func<string> where = () => string.Join(";", Object.FindObjectsOfType<Piece>().Where(p => Near(p.transform.position, at, 4f)).Select(p => p.name + p.transform.position).OrderBy(x => x));
            string before = where();
            run.Click("Undo paste (2 presses)"); run.Click("Undo paste (2 presses)"); run.Wait(2f);
            // The undo removed every piece at the point.
            Assert.Equal("", where());
            run.Click("Redo paste (2 presses)");
            Assert.Contains("Redo last paste?", Mod.Toast(run));
            run.Click("Redo paste (2 presses)"); run.Wait(2f);
            Assert.Equal(before, where());
        }

        [Fact]
        public void BP13_Estimate_materials_counts_the_recipes_against_what_is_carried()
        {
            // The wood carried is read first, so the expected line fits any inventory. With 2 wood
            // against the 6 needed, missing is 4; with 10 wood it is 0.
            int wood = Player.m_localPlayer.GetInventory().CountItems("$item_wood");
            Load("tbp_house", House);
            run.Click("Estimate materials");
            Assert.Contains("Wood × 6  |  carried: " + wood + "  |  missing: " + Math.Max(0, 6 - wood), run.Gui());
            Toggle("Show only missing resources", true);
            Assert.Contains("No available resource recipes.", run.Gui());
            Toggle("Show only missing resources", false);
        }

        [Fact]
        public void BP14_Export_writes_the_piece_count_and_materials_TSVs()
        {
            int wood = Player.m_localPlayer.GetInventory().CountItems("$item_wood");
            Load("tbp_house", House);
            run.Click("Export piece count TSV");
            Assert.Equal(new[] { "Prefab\tCount", "woodwall\t1", "wood_floor\t2" }, File.ReadAllLines(Path.Combine(Dir, "Hackheim_Planning_List.tsv")));
            run.Click("Export materials TSV");
            string[] lines = File.ReadAllLines(Path.Combine(Dir, "Hackheim_Planning_Materials.tsv"));
            Assert.Equal("ResourcePrefab\tRequired\tCarried\tMissing\tNote", lines[0]);
            Assert.StartsWith("Wood\t6\t" + wood + "\t" + Math.Max(0, 6 - wood) + "\t", lines[1]);
        }

        [Fact]
        public void BP15_Capture_box_and_paste_footprint_show_in_the_world()
        {
            Mod.Open(run, "Building", "Blueprints"); Toggle("Enable copying mode", true); Mod.Close(run);
            Step(G(-6f, -14f)); Step(G(-2f, -14f)); run.AimAt(G(-2f, -11f)); run.Wait(1f);
            // Corner markers are matched by their x only, within 0.1.
            Assert.Equal(-6f, Shown("Hackheim_Copy_A").transform.position.x, 1);
            Assert.Equal(-2f, Shown("Hackheim_Copy_B").transform.position.x, 1);
            Bounds box = Shown("Hackheim_ZoneFill_LocalOnly").GetComponent<MeshFilter>().sharedMesh.bounds;
            // The box centre is the midpoint of the marked points: x = (-6 + -2) / 2 = -4 and z =
            // (-14 + -11) / 2 = -12.5. Height is ignored by Near.
            Assert.True(Near(box.center, new Vector3(-4f, 0f, -12.5f)));
            // Turning copying off with F8 removes the box and the corner markers.
            run.Press("F8"); run.Wait(2f);
            Assert.Null(Shown("Hackheim_ZoneFill_LocalOnly"));
            Assert.Null(Shown("Hackheim_Copy_A"));
            Load("tbp_floors", Floors);
            Preview(G(-10f, 12f));
            box = Shown("Hackheim_ZoneFill_LocalOnly").GetComponent<MeshFilter>().sharedMesh.bounds;
            // In placement mode the same box object follows the paste point.
            Assert.True(Near(box.center, G(-10f, 12f)));
            Assert.NotNull(Shown("Hackheim_Blueprint_Combined_3D_Preview"));
            // Disable mode removes the box too.
            run.Click("Disable mode");
            Assert.Null(Shown("Hackheim_ZoneFill_LocalOnly"));
        }

        [Fact]
        public void Blueprint_file_round_trips_and_one_bad_line_refuses_the_whole_load()
        {
            // A v1 file (no heading) with comma decimals loads; saved again it is v2 with the same parts.
            Load("tbp_v1", new[] { "EVRONEX-BLUEPRINT\t1" }.Concat(House.Skip(2).Select(l => l.Replace(".", ","))).ToArray());
            Assert.Equal("Loaded pieces: 3", Mod.Status(run));
            run.Type("Name", "tbp_round"); run.Click("Save");
            // Saved again, the file gets the v2 header and a BASIS of 0 0 0 0 1, while the part
            // lines match House's exactly.
            Assert.Equal(new[] { "EVRONEX-BLUEPRINT\t2", "BASIS\t0\t0\t0\t0\t1" }.Concat(House.Skip(2)), File.ReadAllLines(Path.Combine(Dir, "tbp_round.ampbp")));
            int world = Object.FindObjectsOfType<Piece>().Length;
            // Each bad file must be refused as a whole with its own message. The page still shows
            // the 3 pieces of the file loaded before, and no piece is placed in the world.
            foreach (var (refusal, bad) in new[] {
                ("Invalid blueprint header", new[] { "EVRONEX-BLUEPRINT\t3" }.Concat(House.Skip(1))),
                ("Bad line 4", House.Take(3).Append("d29vZHdhbGw=\t1\t2\t3\t0\t0\t1").Concat(House.Skip(3))),
                ("Bad prefab name", House.Append(Part(new string('x', 129), 0f, 0f, 0f))),
                ("Bad geometry at line 6", House.Append(Part("woodwall", float.NaN, 0f, 0f))) })
            {
                Load("tbp_bad", bad.ToArray());
                Assert.Equal("Blueprint load: " + refusal, Mod.Status(run));
                Assert.Contains("Pieces: 3", run.Gui());
            }
            Assert.Equal(world, Object.FindObjectsOfType<Piece>().Length);
        }

        [Fact]
        public void Save_over_an_existing_blueprint_keeps_the_previous_version_as_bak()
        {
            string file = Path.Combine(Dir, "tbp_bak.ampbp");
            Load("tbp_house", House);
            run.Type("Name", "tbp_bak"); run.Click("Save");
            // Saving under a name that doesn't exist yet leaves no .bak behind.
            Assert.False(File.Exists(file + ".bak"));
            Load("tbp_floors", Floors);
            run.Type("Name", "tbp_bak"); run.Click("Save");
            Assert.Equal(Floors, File.ReadAllLines(file));
            // Overwriting keeps the previous contents as .bak, and no .tmp file is left over.
            Assert.Equal(House, File.ReadAllLines(file + ".bak"));
            Assert.False(File.Exists(file + ".tmp"));
        }

        [Fact]
        public void Undo_is_open_for_5_minutes_after_the_paste_and_not_after()
        {
            Vector3 at = G(-12f, 26f);
            Load("tbp_house", House);
            Preview(at); Paste(); run.Wait(2f);
            // After the 2 s wait and 285 s more, the paste is 287 s old, so the first press still
            // asks for confirmation.
            Engine.Run(285f, .5f);
            run.Click("Undo paste (2 presses)");
            Assert.Contains("Undo last blueprint paste (3 pieces)?", Mod.Toast(run));
            // Another 15 s brings the paste to 302 s, past the 300 s window, so the second press
            // is refused and the 3 pieces stay.
            Engine.Run(15f, .5f);
            run.Click("Undo paste (2 presses)"); run.Wait(2f);
            Assert.Contains("Undo is available for 5 minutes after placement.", Mod.Toast(run));
            Assert.Equal(3, PiecesNear(at));
        }
    }
}
