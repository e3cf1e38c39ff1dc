/*
 * Runs xUnit tests that drive a host and a connected guest, Gus, through the mod's Administration
 * page by clicking labelled GUI controls. Each test checks the result in host toasts, the guest's
 * permission-status text and log, the config file, adminlist.txt and the runtime admin and ban
 * lists. The "host pair" collection fixture is shared across tests, so each test starts with Clean
 * to reset allowances, listed admin ids and grants, and some end with Clean as well. Tests that
 * make the guest ask for permissions also call Unthrottle, because the guest sends at most one ask
 * every 2 s. The dedicated-server tests use their own DedicatedPair fixture.
 */
using System.IO;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>ADM-1..9: the host's grants and administration, and the guest's side of the permissions.</summary>
    [Collection("host pair")]
    public sealed class AdminTests
    {
        /// <summary>
        /// Both strings end in a closing quote, so Assert.Contains on the rendered GUI matches the
        /// whole status label to its end, not just a prefix. The same trick anchors "Weather\"" and
        /// the other expected labels below.
        /// </summary>
        const string None = "Permission status: Connected to host. No additional permissions yet.\"";
        const string Everything = "Permission status: Granted permissions: Terrain editing, Blueprint placement, Creature spawning, World reconnaissance, Combat commands, Animal taming, Combat arenas, World clock, Weather, Start/stop events, Force teleport, Hackheim administration, Mass construction, Tree planting, Mass harvest, Area maintenance, Batch planting, Object deletion\"";
        /// <summary>
        /// These are config keys in the Server section, in the same order as the toggle labels in
        /// ADM1, which checks each one reads "= true" after saving.
        /// </summary>
        static readonly string[] Allowances = { "AllowGuestTerrainEdits", "AllowGuestBlueprints", "AllowGuestCreatures", "AllowGuestRecon", "AllowGuestCombat" };
        readonly HostPair p;
        readonly HostRunner host;
        public AdminTests(HostPair pair) { p = pair; host = pair.Host; }

        /// <summary>
        /// Gus is the host's peer for the guest. Its m_uid is what SetAllGrants takes, and its
        /// socket peer id is what the admin lists hold.
        /// </summary>
        ZNetPeer Gus => p.Peer("Gus");
        /// <summary>
        /// Fetches the plugin's terrainPermissions member, so Push can call SetAllGrants on it
        /// directly without going through the GUI.
        /// </summary>
        object Perms => Mod.Get(host.Plugin, "terrainPermissions");
        string AdminFile => Path.Combine(Application.persistentDataPath, "adminlist.txt");
        /// <summary>
        /// Opens the guest's Administration page and returns its GUI text. Tests pass it to
        /// p.Expect as a delegate so the text is read again until it matches.
        /// </summary>
        string GuestAdmin() => HostPair.Open(p.Gus, "Misc", "Administration");
        /// <summary>
        /// Gives an empty string when no request row is shown, so Assert.Equal("", RequestRow())
        /// proves that nothing is pending.
        /// </summary>
        string RequestRow() => host.Gui().Split('\n').FirstOrDefault(l => l.Contains("REQUEST:")) ?? "";

        /// <summary>The host's revoke-all pushes a fresh grant set to Gus.</summary>
        void Push() { Mod.Call(Perms, "SetAllGrants", Gus.m_uid, false); p.Settle(); }

        /// <summary>No grants, allowances or listed admins; the host's Administration page open with Gus selected.</summary>
        void Clean()
        {
            // Allowances and listed admin ids must be cleared before Push, because the
            // last-but-two test shows that a revoke-all keeps grants coming from both. Only in
            // this order does the guest end up with no permissions.
            foreach (string key in Allowances) host.Configure("Server", key, "false");
            host.Configure("Server", "ServerAdminIds", "");
            Push();
            // Selecting Gus makes the host's grant and admin buttons act on him in the tests that
            // follow.
            Mod.Open(host, "Misc", "Administration"); host.Click("Gus");
            // Starts a new guest log, so the ExpectLog calls that follow look only at this test's
            // lines.
            p.NewLog();
        }

        /// <summary>The guest sends at most one ask per 2 s.</summary>
        void Unthrottle() => p.Settle(2.2f);
        /// <summary>
        /// Presses a confirm-twice button twice in a row: the first press only arms it, the second
        /// acts.
        /// </summary>
        void Twice(string button) { host.Click(button); host.Click(button); }

        [Fact]
        public void ADM1_Guest_allowances_are_switched_on_and_saved()
        {
            Clean();
            // The labels follow the order of Allowances, and each click switches one allowance on.
            string[] toggles = { "Allow guests to edit terrain", "Allow guest blueprints", "Allow guest NPC spawn", "Allow guest world recon", "Allow guest combat actions" };
            foreach (string t in toggles) host.Click(t);
            host.Click("Save server permissions");
            Assert.Equal("Settings saved", Mod.Toast(host));
            // Reads the BepInEx config file on disk, which proves the save reached the file and
            // not just memory.
            string cfg = File.ReadAllText(((BepInEx.BaseUnityPlugin)host.Plugin).Config.ConfigFilePath);
            foreach (string key in Allowances) Assert.Contains(key + " = true", cfg);
            // The host GUI renders a toggle's state after its label as True or False.
            foreach (string t in toggles) Assert.Contains("Toggle \"" + t + "\" = True", host.Gui());
            // Leaves every allowance off again for the other tests that share the fixture.
            Clean();
        }

        [Fact]
        public void ADM2_Single_grant_and_its_revoke_reach_the_guest_at_once()
        {
            Clean();
            // "○" marks a capability Gus does not hold and "●" one he does; clicking the row flips
            // it.
            host.Click("○ Weather");
            Assert.Equal("Weather: granted", Mod.Toast(host));
            // The toast in the guest's log shows the grant was pushed to the guest without any
            // action on its side.
            p.ExpectLog("toast: Host granted permission: Weather");
            Assert.Contains("Permission status: Granted permissions: Weather\"", GuestAdmin());
            host.Click("● Weather");
            Assert.Equal("Weather: revoked", Mod.Toast(host));
            p.Expect(None, GuestAdmin);
        }

        [Fact]
        public void ADM3_Grant_all_and_revoke_all_act_on_the_second_press()
        {
            Clean();
            host.Click("Grant all permissions (confirm twice)");
            // The first press only arms the confirmation. The "○ Weather" toggle checked next
            // proves nothing was granted yet.
            Assert.Equal("Confirm ALL grants with a second click.", Mod.Status(host));
            Assert.Contains("Toggle \"○ Weather\"", host.Gui());
            host.Click("Grant all permissions (confirm twice)");
            Assert.Equal("All Hackheim grants issued.", Mod.Toast(host));
            p.Expect(Everything, GuestAdmin);
            Twice("Revoke all permissions (confirm twice)");
            Assert.Equal("All Hackheim grants revoked.", Mod.Toast(host));
            p.Expect(None, GuestAdmin);
        }

        [Fact]
        public void ADM4_Host_denies_or_approves_pending_requests()
        {
            Clean(); Unthrottle();
            // The page must be open before the guest clicks Weather, which sends a request for
            // that capability. The host row shows it after the name and two spaces.
            GuestAdmin(); p.Gus.Do("click Weather");
            p.Expect("Button \"Gus  • REQUEST: Weather\"", host.Gui);
            host.Click("Deny pending requests");
            Assert.Equal("", RequestRow());
            p.ExpectLog("toast: The host denied permission.");
            // A second ask needs another wait past the 2 s throttle.
            Unthrottle();
            p.Gus.Do("click World clock");
            p.Expect("REQUEST: World clock", RequestRow);
            host.Click("Approve pending requests");
            p.Expect("Permission status: Granted permissions: World clock\"", GuestAdmin);
        }

        [Fact]
        public void ADM5_Host_grants_and_revokes_valheim_admin_on_the_second_press()
        {
            // The socket's peer id is the key both in ZNet's admin list and in adminlist.txt.
            // Removing it first makes the grant start from a non-admin.
            string id = Gus.m_socket.GetPeerID();
            ZNet.instance.m_adminList.Remove(id);
            Clean();
            host.Click("Grant admin (confirm twice)");
            // After one press nothing has changed yet.
            Assert.False(ZNet.instance.m_adminList.Contains(id));
            host.Click("Grant admin (confirm twice)");
            Assert.Equal("Server adminlist updated: Runtime admin granted; Local host adminlist.txt saved", Mod.Toast(host));
            Assert.True(ZNet.instance.m_adminList.Contains(id));
            Assert.Contains(id, File.ReadAllLines(AdminFile));
            Twice("Revoke admin (confirm twice)");
            Assert.False(ZNet.instance.m_adminList.Contains(id));
            Assert.DoesNotContain(id, File.ReadAllLines(AdminFile));
        }

        [Fact]
        public void ADM6_Host_kicks_a_player_and_bans_and_unbans_a_name()
        {
            using Guest vic = new Guest(null, p.Port, "Vic");
            // Waits until the host sees Vic connected, so the kick has a target.
            Assert.True(p.Until(() => p.Peer("Vic") != null));
            Mod.Open(host, "Misc", "Administration");
            // Kick, Ban and Unban act on the typed player name, not on the selected row. Ban and
            // Unban reuse the "Vic" still in the field.
            host.Type("Player name", "Vic"); host.Click("Kick");
            Assert.Equal("Host kicked / Хост отправил команду кика: Vic", Mod.Toast(host));
            Assert.Null(p.Peer("Vic"));
            p.Expect("disconnected: kicked", vic.Log);
            host.Click("Ban");
            Assert.True(ZNet.instance.m_bannedList.Contains("Vic"));
            host.Click("Unban");
            Assert.False(ZNet.instance.m_bannedList.Contains("Vic"));
        }

        [Fact]
        public void ADM7_Guest_sees_its_status_and_asks_for_everything()
        {
            Clean(); Unthrottle();
            Assert.Contains(None, GuestAdmin());
            p.Gus.Do("click Request all permissions");
            // The text returned by ExpectLog must also hold the "request sent" toast that comes
            // before the "awaiting approval" one.
            Assert.Contains("toast: Host permission request sent: all permissions", p.ExpectLog("toast: Awaiting host approval: all"));
            // The host's toast lists the requested capabilities starting with Terrain editing, the
            // first in the permission order.
            p.Expect("Player requested permissions: Gus [Terrain editing, ", () => Mod.Toast(host));
        }

        [Fact]
        public void ADM8_Guest_asks_for_one_capability_or_automatically_when_refused()
        {
            Clean(); Unthrottle();
            GuestAdmin(); p.Gus.Do("click Weather");
            p.Expect("Gus  • REQUEST: Weather\"", RequestRow);
            Unthrottle();
            // Kicking needs the administration capability, which Gus lacks. The refusal makes the
            // guest ask for it on its own, and the host appends it to his pending Weather request.
            p.Gus.Do("type Player name = Bob"); p.Gus.Do("click Kick");
            p.Expect("Gus  • REQUEST: Weather, Hackheim administration\"", RequestRow);
        }

        [Fact]
        public void ADM9_Guest_picks_up_host_changes_on_its_next_check()
        {
            Clean();
            host.Configure("Server", "AllowGuestRecon", "true"); // not pushed: only the guest's poll brings it
            // The allowance reaches the guest only when it next polls the host, so this waits on
            // the guest's log.
            p.ExpectLog("toast: Host granted permission: World reconnaissance");
            Assert.Contains("Permission status: Granted permissions: World reconnaissance\"", GuestAdmin());
            host.Configure("Server", "AllowGuestRecon", "false");
            p.Expect(None, GuestAdmin);
        }

        [Fact]
        public void Grants_come_from_the_admin_list_explicit_grants_and_allowances_and_revoke_all_leaves_allowances()
        {
            Clean();
            host.Configure("Server", "AllowGuestCombat", "true");
            // Gus's id is listed lowercased after another id and a "; " separator, and still
            // grants everything, so the list is split on ';', trimmed, and matched without regard
            // to case.
            host.Configure("Server", "ServerAdminIds", "Steam_1; " + Gus.m_socket.GetPeerID().ToLowerInvariant());
            Push();
            p.Expect(Everything, GuestAdmin);
            host.Configure("Server", "ServerAdminIds", "");
            // With the admin ids cleared, an explicit grant-all alone still gives everything.
            Mod.Call(Perms, "SetAllGrants", Gus.m_uid, true);
            p.Expect(Everything, GuestAdmin);
            // A revoke-all then leaves only Combat commands, which comes from the AllowGuestCombat
            // allowance switched on above.
            Push();
            p.Expect("Permission status: Granted permissions: Combat commands\"", GuestAdmin);
            Clean();
        }

        [Fact]
        public void Asks_are_throttled_held_caps_answered_locally_and_all_queues_only_what_is_missing()
        {
            Clean();
            host.Configure("Server", "AllowGuestTerrainEdits", "true");
            Push();
            p.Expect("Granted permissions: Terrain editing", GuestAdmin);
            Unthrottle();
            // All three clicks fall in one throttle window. Terrain editing is already held, so
            // the guest answers it locally with a toast. Weather is sent. Request all is not
            // queued, as the row shows only Weather.
            p.Gus.Do("click Terrain editing"); p.Gus.Do("click Weather"); p.Gus.Do("click Request all permissions");
            p.ExpectLog("toast: Permission already granted: Terrain editing");
            p.Expect("Gus  • REQUEST: Weather\"", RequestRow);
            Unthrottle();
            // After the wait, a request for everything queues only what is missing: Object
            // deletion, the last capability, appears, and the held Terrain editing does not.
            p.Gus.Do("click Request all permissions");
            p.Expect("Object deletion", RequestRow);
            Assert.DoesNotContain("Terrain editing", RequestRow());
            Clean();
        }

        [Fact]
        public void Admin_list_write_keeps_other_ids_once_with_a_backup_and_a_failed_save_rolls_back()
        {
            string id = Gus.m_socket.GetPeerID();
            ZNet.instance.m_adminList.Remove(id);
            // The file holds another id, Gus's id lowercased with spaces around it, and his exact
            // id. A revoke must remove both Gus entries and keep Steam_111 just once.
            string[] before = { "Steam_111", "  " + id.ToLowerInvariant() + " ", id };
            File.WriteAllLines(AdminFile, before);
            Clean();
            Twice("Revoke admin (confirm twice)");
            // Gus is not in the runtime list, so the result reads "Already not an admin", but the
            // file is still rewritten.
            Assert.Equal("Server adminlist updated: Already not an admin; Local host adminlist.txt saved", Mod.Toast(host));
            Assert.Equal(new[] { "Steam_111" }, File.ReadAllLines(AdminFile));
            // The backup keeps the file exactly as it was before the write, and no temporary file
            // may be left behind.
            Assert.Equal(before, File.ReadAllLines(AdminFile + ".hackheim.bak"));
            Assert.False(File.Exists(AdminFile + ".hackheim.tmp"));
            // Pointing DedicatedAdminDirectory at a folder that does not exist makes the save
            // fail. The setting is cleared again before the asserts so later tests are unaffected.
            host.Configure("Server", "DedicatedAdminDirectory", Path.Combine(host.DataDir, "missing"));
            Twice("Grant admin (confirm twice)");
            host.Configure("Server", "DedicatedAdminDirectory", "");
            Assert.Equal("Cannot change permissions: Server adminlist save rejected: Host save directory is unavailable", Mod.Toast(host));
            // A failed save rolls back the runtime grant as well.
            Assert.False(ZNet.instance.m_adminList.Contains(id));
        }
    }

    /// <summary>
    /// A HostPair created with "dedicated", used as a per-class fixture rather than through the
    /// shared "host pair" collection.
    /// </summary>
    public sealed class DedicatedPair : HostPair { public DedicatedPair() : base("dedicated") { } }

    /// <summary>ADM-10, ADM-11: a listed admin's page for a dedicated server.</summary>
    public sealed class DedicatedAdminTests : IClassFixture<DedicatedPair>
    {
        readonly DedicatedPair d;
        public DedicatedAdminTests(DedicatedPair pair) { d = pair; }

        string GusId => d.Peer("Gus").m_socket.GetPeerID();

        void Fetch(string reply)
        {
            // Opens the guest's Administration page and starts a new log, then asks the server for
            // its player list and waits for the given reply toast.
            HostPair.Open(d.Gus, "Misc", "Administration"); d.NewLog();
            d.Gus.Do("click Fetch server player list");
            d.ExpectLog(reply);
        }

        [Fact]
        public void ADM10_Only_a_listed_admin_gets_the_server_player_list()
        {
            // With no listed admin ids the server refuses the list; listing Gus's id then lets the
            // same request through.
            d.Host.Configure("Server", "ServerAdminIds", "");
            Fetch("toast: Server rejected admin update: Server denied: your Platform ID is not an authorized admin");
            d.Host.Configure("Server", "ServerAdminIds", GusId);
            Fetch("toast: Dedicated server player list refreshed.");
            Assert.Contains("Button \"Gus\"", HostPair.Gui(d.Gus));
        }

        [Fact]
        public void ADM11_Listed_admin_grants_and_revokes_valheim_admin_on_the_second_press()
        {
            string id = GusId, file = Path.Combine(Application.persistentDataPath, "adminlist.txt");
            ZNet.instance.m_adminList.Remove(id);
            d.Host.Configure("Server", "ServerAdminIds", id);
            HostPair.Open(d.Gus, "Misc", "Administration"); d.Gus.Do("click Fetch server player list");
            // Waits until the fetched list shows Gus, then selects him so the admin buttons act on
            // him.
            d.Expect("Button \"Gus\"", () => HostPair.Gui(d.Gus)); d.Gus.Do("click Gus");
            // One press followed by Settle must leave the admin list unchanged, which proves the
            // first press only arms the button.
            d.Gus.Do("click Grant admin (confirm twice)"); d.Settle();
            Assert.False(ZNet.instance.m_adminList.Contains(id));
            d.Gus.Do("click Grant admin (confirm twice)");
            d.ExpectLog("toast: Server confirmed admin change: Runtime admin granted; Local host adminlist.txt saved");
            Assert.True(ZNet.instance.m_adminList.Contains(id));
            Assert.Contains(id, File.ReadAllLines(file));
            d.Settle(1.5f); // the server's pause between admin changes
            d.Gus.Do("click Revoke admin (confirm twice)"); d.Gus.Do("click Revoke admin (confirm twice)");
            // The revoke reaches the server over the network, so Until polls the admin list rather
            // than checking once.
            Assert.True(d.Until(() => !ZNet.instance.m_adminList.Contains(id)));
        }
    }
}
