/*
 * Drives the mod's Player page and its camera tools on one shared world, then checks the game
 * objects that each switch changes. Each test opens its page with Mod.Open, clicks controls or
 * sets sliders by their visible labels, and asserts on the local player, the game camera or the
 * HUD. It then switches them back off, because the player and camera carry over to the class's
 * next test. RecordRise leaves the free camera on with a recorded path, so every caller clicks the
 * free camera switch again at the end.
 */
using System.IO;
using System.Linq;
using BepInEx;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>PL: the Player page's switches and effects; CAM: the free camera, its path recorder and photo mode.</summary>
    public sealed class PlayerTests : IClassFixture<World>
    {
        /// <summary>
        /// The runner belongs to the World fixture, so all tests here share one running world and
        /// must leave it as they found it.
        /// </summary>
        readonly HostRunner run;
        public PlayerTests(World w) { run = w.Run; }
        /// <summary>
        /// Read afresh on each use, so the tests always see the game's current local player.
        /// </summary>
        static Player Me => Player.m_localPlayer;

        [Fact]
        public void PL1_god_mode_switch_reaches_the_player()
        {
            Mod.Open(run, "Player", "General");
            run.Click("God mode");
            Assert.True(Me.InGodMode());
            // The filled dot before the label is how the page shows a switch as on.
            Assert.Contains("● God mode", run.Gui());
            run.Click("God mode");
            Assert.False(Me.InGodMode());
            Mod.Close(run);
        }

        [Fact]
        public void PL2_flight_switch_flies_at_the_chosen_speed_and_restores_the_game_speeds()
        {
            Mod.Open(run, "Player", "General");
            run.Click("Flight");
            run.SetSlider("Flight speed", 30f);
            Assert.True(Me.InDebugFlyMode());
            Assert.Equal(30f, Me.m_flyFastSpeed, 3);
            // Slow flight keeps the game's ratio of 5 to 12: at a fast speed of 30, the slow speed
            // is 30 × 5 / 12 = 12.5.
            Assert.Equal(12.5f, Me.m_flySlowSpeed, 3);
            run.Click("Flight");
            Assert.False(Me.InDebugFlyMode());
            // Off puts back the game's own speeds of 12 and 5 exactly.
            Assert.Equal(12f, Me.m_flyFastSpeed);
            Assert.Equal(5f, Me.m_flySlowSpeed);
            Mod.Close(run);
        }

        [Fact]
        public void PL3_free_building_switch_turns_off_placement_cost()
        {
            Mod.Open(run, "Player", "General");
            run.Click("Free building");
            Assert.True(Me.NoCostCheat());
            run.Click("Free building");
            Assert.False(Me.NoCostCheat());
            Mod.Close(run);
        }

        [Fact]
        public void PL4_speed_switch_multiplies_every_movement_speed_and_off_restores_them()
        {
            Mod.Open(run, "Player", "General");
            run.Click("Movement speed");
            // The multiplier starts at 2, so the run speed of 7 becomes 14 as soon as the switch
            // is on.
            Assert.Equal(14f, Me.m_runSpeed, 3);
            run.SetSlider("Speed multiplier", 3f);
            // At 3, each speed is its base times three: 7→21, 4→12, 1.6→4.8, 2→6. Rounding to
            // three places absorbs float error in products such as 1.6 × 3.
            Assert.Equal(new[] { 21f, 12f, 4.8f, 6f }, new[] { Me.m_runSpeed, Me.m_speed, Me.m_walkSpeed, Me.m_swimSpeed }.Select(v => (float)System.Math.Round(v, 3)));
            run.Click("Movement speed");
            // Off is compared without rounding, so the base values must come back exactly.
            Assert.Equal(new[] { 7f, 4f, 1.6f, 2f }, new[] { Me.m_runSpeed, Me.m_speed, Me.m_walkSpeed, Me.m_swimSpeed });
            // Puts the slider back to 2, where the next test's expectations begin.
            run.SetSlider("Speed multiplier", 2f);
            Mod.Close(run);
        }

        [Fact]
        public void PL5_buff_removal_takes_shields_food_or_all_positive_effects_and_leaves_harmful_ones()
        {
            // Fresh effects, so that none has run out while the class's other tests ran.
            Effect<SE_Shield>("Staff_shield", "$se_shield"); Effect<StatusEffect>("Rested", "$se_rested"); Effect<StatusEffect>("Wet", "$se_wet");
            Mod.Open(run, "Player", "Combat");
            run.Click("Remove shields");
            Assert.Equal(new[] { "Rested", "Wet" }, Effects());
            // Only the shield effect went, so the count reported is 1.
            Assert.Contains("Effects removed: 1", Mod.Status(run));
            Assert.NotEmpty(Me.GetFoods());
            run.Click("Remove food buffs");
            Assert.Empty(Me.GetFoods());
            // Rested counts as positive and goes; Wet is harmful, so it stays and is left alone in
            // the sorted list.
            run.Click("Remove all positive");
            Assert.Equal(new[] { "Wet" }, Effects());
            Mod.Close(run);
        }

        [Fact]
        public void PL6_achievements_opt_in_runs_the_console_command_and_shows_the_state()
        {
            Mod.Open(run, "Player", "General");
            // Clearing the profile's flag by hand puts the page in its not-allowed state without
            // running any dev command.
            Game.instance.GetPlayerProfile().m_cheatBypass = false;
            // Waiting just over two seconds lets the page refresh its state line.
            run.Wait(2.1f);
            Assert.Contains("State: not allowed", run.Gui());
            run.Click("Allow achievements after dev commands");
            Assert.True(Game.instance.GetPlayerProfile().m_cheatBypass);
            Assert.Equal("Achievements allowed again.", Mod.Toast(run));
            run.Wait(2.1f);
            Assert.Contains("State: achievements allowed", run.Gui());
            Mod.Close(run);
        }

        [Fact]
        public void CAM1_free_camera_flies_detached_at_the_chosen_speed()
        {
            Mod.Open(run, "Misc", "Camera");
            run.Click("Detached free camera");
            Assert.True(GameCamera.instance.m_freeFly);
            run.SetSlider("Camera speed", 40f); run.Wait(0.3f);
            Assert.Equal(40f, GameCamera.instance.m_freeFlySpeed, 3);
            Vector3 from = GameCamera.instance.transform.position;
            run.Hold("E"); run.Wait(1f); run.Release("E");
            // Holding E for one second at speed 40 should lift the camera about 40 units; the
            // range allows for frame timing.
            Assert.InRange(GameCamera.instance.transform.position.y - from.y, 38f, 44f);
            run.Click("Detached free camera");
            Assert.False(GameCamera.instance.m_freeFly);
            Mod.Close(run);
        }

        [Fact]
        public void CAM2_camera_path_is_recorded_stopped_and_replayed()
        {
            Vector3 start = RecordRise(1f);
            Transform cam = GameCamera.instance.transform;
            Vector3 end = cam.position;
            cam.position = new Vector3(50f, 50f, 50f);
            // One frame after Replay, the camera is back near the first recorded position, away
            // from where it was moved.
            run.Click("Replay"); run.Frames(1);
            Assert.True(Vector3.Distance(cam.position, start) < 3f);
            run.Wait(1.2f);
            // The recording lasted one second, so after 1.2 seconds replay has reached its last
            // frame and holds it.
            Assert.True(Vector3.Distance(cam.position, end) < 0.5f);
            run.Click("Detached free camera");
            Mod.Close(run);
        }

        [Fact]
        public void CAM3_recorded_path_is_exported_as_tsv()
        {
            RecordRise(0.5f);
            // The label reads "Frames: N"; the prefix is eight characters, so what remains is the
            // count.
            int frames = int.Parse(Engine.Controls.First(c => c.Text.StartsWith("Frames: ")).Text.Substring(8));
            run.Click("Export path TSV");
            string file = Directory.GetFiles(Paths.ConfigPath, "*_Camera_Path.tsv").Single();
            string[] lines = File.ReadAllLines(file);
            Assert.Equal("Seconds\tX\tY\tZ\tQX\tQY\tQZ\tQW", lines[0]);
            // One header line, plus one line for each recorded frame.
            Assert.Equal(frames + 1, lines.Length);
            Assert.Equal(8, lines[1].Split('\t').Length);
            Assert.Contains("Camera path exported: " + file, Mod.Status(run));
            run.Click("Detached free camera");
            Mod.Close(run);
        }

        [Fact]
        public void CAM4_photo_mode_sets_the_field_of_view_hides_the_hud_and_restores_both()
        {
            Camera cam = GameCamera.instance.m_camera;
            float fov = cam.fieldOfView;
            Mod.Open(run, "Misc", "Camera");
            run.Click("Enable photo mode");
            Assert.Equal("Photo mode enabled.", Mod.Toast(run));
            run.SetSlider("Field of view", 95f);
            Assert.Equal(95f, cam.fieldOfView, 3);
            run.Click("35°");
            Assert.Equal(35f, cam.fieldOfView);
            run.Click("Hide vanilla Valheim HUD");
            Assert.False(Hud.instance.m_rootObject.activeSelf);
            run.Click("Enable photo mode");
            // Leaving photo mode restores both the angle read before it was enabled and the HUD.
            Assert.Equal(fov, cam.fieldOfView);
            Assert.True(Hud.instance.m_rootObject.activeSelf);
            Mod.Close(run);
        }

        // Turns the free camera on, records a rise of `seconds` and stops; returns where the path began.
        Vector3 RecordRise(float seconds)
        {
            Mod.Open(run, "Misc", "Camera");
            run.Click("Detached free camera");
            run.Click("Record");
            // Read after Record is clicked but before E is held, so this is the first recorded
            // position.
            Vector3 start = GameCamera.instance.transform.position;
            run.Hold("E"); run.Wait(seconds); run.Release("E");
            run.Click("Stop");
            return start;
        }

        /// <summary>
        /// Adds a fresh status effect of type T with the given object name and display token,
        /// lasting 600 seconds.
        /// </summary>
        static void Effect<T>(string name, string token) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name; se.m_name = token; se.m_ttl = 600f;
            // Any earlier copy is removed first, by the stable hash of its name, so the effect
            // starts anew with its full time.
            Me.GetSEMan().RemoveStatusEffect(name.GetStableHashCode());
            Me.GetSEMan().AddStatusEffect(se);
        }
        /// <summary>
        /// Sorted by name, so the assertions don't depend on the order the effects were added.
        /// </summary>
        static string[] Effects() => Me.GetSEMan().GetStatusEffects().Select(s => s.name).OrderBy(n => n).ToArray();
    }
}
