/*
 * Integration tests that start a host in this process and one guest on a free local port, then
 * drive both through the in-game menu and compare roster labels, status and toast text and
 * positions. HostPair builds that setup once for every class in the "host pair" collection, so all
 * TeleportTests share the same host, guest and log cursor and may see positions left by earlier
 * tests. Every wait is a poll. Until settles in 0.3 s steps, and Expect re-reads some text until
 * it holds the wanted substring. ExpectLog collects only the guest log written since the previous
 * NewLog call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>
    /// A host (in this process) and a guest Gus. Gus is driven without pumping the host, so the host's clock never
    /// races ahead of the guest's; Settle lets both sides run in wall time for messages to cross.
    /// </summary>
    public class HostPair : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the port is fixed before both
        /// Start and the Guest receive it.
        /// </summary>
        public readonly int Port = Guest.FreePort();
        public readonly HostRunner Host;
        public readonly Guest Gus;
        public HostPair() : this("host") { }
        protected HostPair(string mode)
        {
            // The guest is created only after the host has started and World.Dismiss has run on
            // it. The closing 2 s Settle lets the join cross before tests read peers or menus.
            Host = HostRunner.Start(mode, port: Port, playerName: "Hosty");
            World.Dismiss(Host);
            Gus = new Guest(null, Port, "Gus");
            Settle(2f);
        }
        /// <summary>
        /// The guest is disposed before the host it is connected to.
        /// </summary>
        public void Dispose() { Gus.Dispose(); Host.Dispose(); }

        public void Settle(float seconds = 0.7f) => Host.Wait(seconds);
        /// <summary>Lets both sides run until the check holds (at most 18 s), so a busy machine only slows a test down.</summary>
        public bool Until(Func<bool> done) { for (int i = 0; i < 60 && !done(); i++) Settle(0.3f); return done(); }
        /// <summary>
        /// got keeps the last value read inside the predicate, so after a timeout Assert.Contains
        /// fails showing the text actually seen. On success that same text is returned for further
        /// asserts.
        /// </summary>
        public string Expect(string want, Func<string> read) { string got = ""; Until(() => (got = read()).Contains(want)); Assert.Contains(want, got); return got; }
        /// <summary>Waits for the text in Gus's new log lines; returns them.</summary>
        public string ExpectLog(string want) { string log = ""; return Expect(want, () => log += NewLog()); }
        /// <summary>
        /// Returns null when no peer has that player name, so callers that read m_refPos need the
        /// guest to be connected.
        /// </summary>
        public ZNetPeer Peer(string name) => ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerName == name);
        /// <summary>
        /// seen is the length of guest log already handed out. Substring(seen) assumes Gus.Log()
        /// only grows between calls.
        /// </summary>
        int seen;
        /// <summary>Gus's log since the last call (call once first to start afresh).</summary>
        public string NewLog() { string all = Gus.Log(); string fresh = all.Substring(seen); seen = all.Length; return fresh; }
        /// <summary>
        /// One control per line, which is the layout the Regex patterns in the tests match across
        /// newlines.
        /// </summary>
        public static string Gui(Guest g) => string.Join("\n", g.Do("gui"));

        /// <summary>Opens a page of the guest's menu and returns its controls.</summary>
        public static string Open(Guest g, string category, string sub = null)
        {
            // F1 is pressed only when the menu title is absent, so an already open menu is not
            // toggled shut.
            if (!Gui(g).Contains("HACKHEIM MENU")) g.Do("press F1");
            // Fifteen frames let the opened menu lay out before its category button is clicked.
            g.Do("frames 15"); g.Do("click " + category);
            if (sub != null) g.Do("click " + sub);
            // Two frames let the chosen page draw before its controls are dumped.
            g.Do("frames 2");
            return Gui(g);
        }
    }

    /// <summary>
    /// The collection fixture makes xUnit build one HostPair for every class in this collection and
    /// dispose it after the last, and tests in one collection run one after another.
    /// </summary>
    [CollectionDefinition("host pair")]
    public sealed class HostPairCollection : ICollectionFixture<HostPair> { }

    /// <summary>TP: teleports between players, bookmarks, presence and live positions.</summary>
    [Collection("host pair")]
    public sealed class TeleportTests
    {
        readonly HostPair p;
        readonly HostRunner host;
        /// <summary>
        /// host is kept apart from p because the Mod helpers take a HostRunner.
        /// </summary>
        public TeleportTests(HostPair pair) { p = pair; host = pair.Host; }

        /// <summary>
        /// The host's own character is the local player in this process.
        /// </summary>
        Vector3 HostAt => Player.m_localPlayer.transform.position;
        /// <summary>
        /// Positions count as equal within 10 cm, and the failure message shows both vectors.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.1f, want + " != " + got);
        /// <summary>
        /// Gus's position is read from the host's peer record, so this waits until his movement has
        /// been reported to the host.
        /// </summary>
        void GusReaches(Vector3 want) { p.Until(() => Vector3.Distance(want, p.Peer("Gus").m_refPos) < 0.1f); Near(want, p.Peer("Gus").m_refPos); }

        /// <summary>
        /// Both list helpers click Refresh list before dumping the GUI, so each polling round in
        /// Expect asks for a fresh roster.
        /// </summary>
        string GuestList() { HostPair.Open(p.Gus, "Teleport"); p.Gus.Do("click Refresh list"); return HostPair.Gui(p.Gus); }
        string HostList() { Mod.Open(host, "Teleport"); host.Click("Refresh list"); return host.Gui(); }

        [Fact]
        public void TP1_Refresh_list_shows_positions_with_their_source_myself_and_the_host_crown()
        {
            // Button labels show only x and z, so a move to (20, 0, -30) appears as (20, -30).
            p.Gus.Do("move 20 0 -30");
            host.MovePlayer(new Vector3(12f, 0f, -7f));
            p.Expect("Button \"Gus (20, -30) [LIVE]\"", HostList);
            Assert.Contains("Button \"Hosty [YOU] (12, -7)", host.Gui());
            // The guest sees its own row marked [YOU], as the host's row is on the host.
            p.Expect("Button \"Gus [YOU] (20, -30) [LIVE]\"", GuestList);
            // The host's own live position reaches the guest too.
            string g = p.Expect("Button \"Hosty (12, -7) [LIVE]\"", GuestList);
            // The crown label must be the control directly before the host's button: the pattern
            // allows only the rest of the label's line and one newline between them.
            Assert.Matches("Label \"♛\"[^\n]*\nButton \"Hosty \\(12, -7\\) \\[LIVE\\]\"", g);
        }

        [Fact]
        public void TP2_Teleport_to_selected_player_lands_beside_them()
        {
            p.Gus.Do("move 30 0 40");
            p.Expect("Gus (30, 40)", HostList);
            // Selects Gus's row by the start of its label, because the coordinates after it change
            // between tests.
            host.Click("Gus ("); host.Click("Teleport to selected player");
            Assert.Equal("Teleport started to Gus", Mod.Status(host));
            host.Wait(1.5f);
            // With Gus at (30, 0, 40), the host is expected 2 m further along x and 2 m up: (32,
            // 2, 40).
            Near(new Vector3(32f, 2f, 40f), HostAt);
        }

        [Fact]
        public void TP3_Invite_reaches_the_selected_player_who_can_decline_it()
        {
            // Called only to move the log cursor past older lines, so ExpectLog sees just what
            // this invite causes.
            p.NewLog();
            HostList(); host.Click("Gus ("); host.Click("Invite selected player to me");
            Assert.StartsWith("Invitation sent", Mod.Status(host));
            p.ExpectLog("toast: Teleport invitation from Hosty");
            // The pending invitation must show on the guest's Teleport page, and after Decline it
            // must be gone from the next dump.
            Assert.Contains("INVITATION FROM: Hosty", HostPair.Open(p.Gus, "Teleport"));
            p.Gus.Do("click Decline");
            Assert.DoesNotContain("INVITATION FROM", HostPair.Gui(p.Gus));
        }

        [Fact]
        public void TP4_Received_invite_is_shown_and_accepting_lands_beside_the_inviter()
        {
            p.Gus.Do("move -10 0 12");
            // The guest selects the host's row and invites the other way. The host's toast is
            // polled because the message has to cross the network.
            GuestList(); p.Gus.Do("click Hosty ("); p.Gus.Do("click Invite selected player to me");
            p.Expect("Teleport invitation from Gus", () => Mod.Toast(host));
            Mod.Open(host, "Teleport");
            Assert.Contains("INVITATION FROM: Gus", host.Gui());
            host.Click("Accept teleport");
            Assert.StartsWith("Teleport accepted", Mod.Status(host));
            host.Wait(1.5f);
            // With Gus at (-10, 0, 12), the host is expected 2 m along x and 1.5 m up: (-8, 1.5,
            // 12).
            Near(new Vector3(-8f, 1.5f, 12f), HostAt);
            Assert.DoesNotContain("INVITATION FROM", host.Gui());
        }

        [Fact]
        public void TP5_Force_summon_moves_the_player_only_on_the_second_press()
        {
            p.Gus.Do("move 5 0 5");
            // The host must already know the start point, so the later check that Gus stayed put
            // means something.
            GusReaches(new Vector3(5f, 0f, 5f));
            HostList(); host.Click("Gus ("); host.Click("Force teleport to me [HOST]");
            // The first press only arms the summon. 1.5 s later Gus must still be at (5, 0, 5).
            Assert.StartsWith("Press again within 10 seconds", Mod.Status(host));
            p.Settle(1.5f);
            Near(new Vector3(5f, 0f, 5f), p.Peer("Gus").m_refPos);
            host.Click("Force teleport to me [HOST]");
            Transform me = Player.m_localPlayer.transform;
            // The target comes from the host's current transform: 2.5 m along its right axis and 2
            // m up.
            GusReaches(me.position + me.right * 2.5f + Vector3.up * 2f);
        }

        [Fact]
        public void TP6_Bookmark_key_saves_my_position_to_the_bookmark_file()
        {
            host.Configure("Hotkeys", "BookmarkSaveKey", "Keypad7");
            Mod.Close(host); host.MovePlayer(new Vector3(7f, 1f, -9f));
            host.Press("Keypad7");
            // The generated name is cut from the toast after its fixed prefix and reused to build
            // the expected file line.
            string name = Mod.Toast(host).Substring("Bookmark saved: ".Length);
            Assert.StartsWith("Point ", name);
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "HackheimMenu", "teleport_bookmarks.tsv");
            // A record is the version tag, the name as Base64 of its UTF-8 bytes, then x, y and z,
            // all tab-separated. (7, 1, -9) is written as whole numbers.
            Assert.Contains("V1\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)) + "\t7\t1\t-9", File.ReadAllLines(file));
        }

        [Fact]
        public void TP7_Bookmark_saved_on_the_page_is_where_the_teleport_key_takes_me()
        {
            host.Configure("Hotkeys", "BookmarkTeleportKey", "Keypad8");
            host.MovePlayer(new Vector3(-14f, 1f, 6f));
            Mod.Open(host, "Teleport");
            // The name goes into the field found under the TELEPORT BOOKMARKS heading. The new row
            // shows the x and z of the position.
            host.Type("TELEPORT BOOKMARKS", "Camp"); host.Click("Save position");
            Assert.Contains("◆ Camp  (-14, 6)", host.Gui());
            // Moving to (3, 1, 3) before Keypad8 makes the final Near check prove the jump.
            Mod.Close(host); host.MovePlayer(new Vector3(3f, 1f, 3f));
            host.Press("Keypad8");
            Assert.Equal("Teleporting to bookmark: Camp", Mod.Toast(host));
            host.Wait(1.5f);
            Near(new Vector3(-14f, 1f, 6f), HostAt);
        }

        [Fact]
        public void TP8_Players_running_the_mod_carry_the_badge_on_both_sides()
        {
            // Each pattern needs a "V" label, then exactly one other control line, then that
            // player's button.
            const string hostRow = "Label \"V\"[^\n]*\n[^\n]*\nButton \"Hosty \\(", gusRow = "Label \"V\"[^\n]*\n[^\n]*\nButton \"Gus \\(";
            string g = "";
            // g keeps the last dump so Assert.Matches reports it on failure. The host list is
            // checked only once, after the guest side has matched.
            p.Until(() => Regex.IsMatch(g = GuestList(), hostRow)); // the host's roster round
            Assert.Matches(hostRow, g);
            Assert.Matches(gusRow, HostList());
        }

        [Fact]
        public void TP9_A_third_players_position_reaches_the_guest_live()
        {
            using Guest ida = new Guest(null, p.Port, "Ida");
            // One second lets the third client join before she moves. Her position must then pass
            // through the host to reach Gus's list.
            p.Settle(1f);
            ida.Do("move 40 0 -20");
            p.Expect("Button \"Ida (40, -20) [LIVE]\"", GuestList);
        }

        [Fact]
        public void TP10_Badge_and_name_float_over_a_modded_player_within_35_m()
        {
            // With the menu closed, a "Gus" label in the dump can only come from the in-world
            // overlay.
            Mod.Close(host);
            Transform cam = Camera.main.transform;
            // Gus walks to 8 m, then 40 m, in front of the host's camera; the host shows his synced character.
            Func<float, string> ahead = d => FormattableString.Invariant($"move {cam.position.x + cam.forward.x * d} {cam.position.y + cam.forward.y * d} {cam.position.z + cam.forward.z * d}");
            try
            {
                p.Gus.Do(ahead(8f));
                p.Until(() => host.Gui().Contains("Label \"Gus\""));
                // At 8 m the label must come right after a DrawTexture control.
                Assert.Matches("DrawTexture[^\n]*\nLabel \"Gus\"", host.Gui());
                p.Gus.Do(ahead(40f));
                // At 40 m, beyond the 35 m limit, the label must disappear.
                p.Until(() => !host.Gui().Contains("Label \"Gus\""));
                Assert.DoesNotContain("Label \"Gus\"", host.Gui());
            }
            finally { p.Gus.Do("move 0 0 0"); }
        }
    }
}
