// NET rules: the host's validation of the guests' requests (HostWorldActions.OnRequest, HostWorldJobs.TryAccept).
// The guest's pages only send what they allow, so raw payloads go to the host's handler directly, as from the
// connected guest; the replies still cross to the guest, which shows them.
using System;
using System.Linq;
using System.Text;
using StandIn.Host;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>
    /// One Lan is shared by every test of the class, so each test restores grants and settings in
    /// finally, and the rate-limit test waits out its window before the next test starts.
    /// </summary>
    public sealed class NetworkRulesTests : OnLan, IClassFixture<Lan>
    {
        public NetworkRulesTests(Lan l) : base(l) { }

        /// <summary>A raw request from the guest, once the per-verb interval has passed (frames, in wall time).</summary>
        void Ask(string payload, int frames = 50, long sender = 0)
        {
            // Advances host time by frames × HostRunner.Dt so the per-verb interval has passed;
            // frames = 0 sends at once, which the rate-limit test uses to hit the limit.
            host.Wait(frames * HostRunner.Dt);
            // A sender of 0 means the connected guest; any other id poses as a peer the host does
            // not know.
            Mod.Call(lan.Part("hostWorldActions"), "OnRequest", sender == 0 ? lan.Uid : sender, payload);
        }

        /// <summary>
        /// Each text must appear somewhere in this test's guest log; the order is not checked.
        /// </summary>
        void Replies(params string[] texts) { foreach (string t in texts) Shows(t); }

        /// <summary>
        /// ADMIN payloads carry the name as base64 of its UTF-8 bytes, as in the grant test.
        /// </summary>
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// Counts whole-line matches, so repeated warnings of the same text can be told apart from
        /// one.
        /// </summary>
        static int Lines(string log, string line) => log.Split('\n').Count(l => l == line);

        [Fact]
        public void Host_drops_strangers_and_refuses_unknown_verbs_wrong_field_counts_and_oversized_payloads()
        {
            double clock = ZNet.instance.GetTimeSeconds();
            // The stranger's CLOCK|3 is dropped: the host clock moves by no more than the elapsed
            // wait, so the clock was not set.
            Ask("CLOCK|3", sender: 12345);
            Assert.InRange(ZNet.instance.GetTimeSeconds() - clock, 0, 5);
            // Four malformed requests: an unknown verb, a SPAWN one field short of the eight used
            // elsewhere, a CLOCK with an extra field, and a 506-character CLOCK payload.
            Ask("FLY|1"); Ask("SPAWN|Deer|1|1|0|3|0"); Ask("CLOCK|12|0"); Ask("CLOCK|" + new string('1', 500));
            Replies("DENIED: invalid request");
            // The refusals of this group also surface as warnings; exactly three of them read
            // "unsupported action".
            Assert.True(Until(() => Lines(Since(), "Warning: DENIED: unsupported action") == 3), Since());
        }

        [Fact]
        public void Host_refuses_out_of_range_values_and_points_too_far_from_the_guest()
        {
            // Counts taken before, to show at the end that no refused request created anything.
            int deer = Count("Deer"), trees = Count("FirTree"), walls = Count("woodwall");
            // Each request carries one bad value; the twelve requests here map in order to the
            // twelve refusals listed below.
            Ask("SPAWN|Deer|13|1|0|3|0|3"); Ask("SPAWN|Deer|1|1|0|40|0|0", 5); Ask("CLOCK|24");
            Ask("TREES|FirTree|1|1|1|5|0|5|1|0"); Ask("TREES|FirTree|1|1|5|5|0|5|2|0"); Ask("CROPS|sapling_carrot|21|1|1|5|0|5|1|0");
            Ask("HARVEST|30|0"); Ask("MAINTAIN|REPAIR|10|0.1|10|-"); Ask("MASS|woodwall|0|1|2|0|60|0|0|62|0|0");
            Ask("NPC_AI_RADIUS|5|0|5|10|1|1"); Ask("ARENA_BOTH|Deer|Deer|21|1|0|-5|0|5|5|0|5"); Ask("DELETE_DROPS|200");
            Replies("DENIED: invalid NPC parameters", "DENIED: target too far from player", "DENIED: World clock rejected",
                "DENIED: invalid tree parameters", "DENIED: tree heading must be normalized", "DENIED: crop grid must have 1..20 rows",
                "DENIED: invalid harvest settings", "DENIED: invalid maintenance settings", "DENIED: invalid mass plan location",
                "DENIED: invalid NPC behaviour request", "DENIED: invalid arena positions or size", "DENIED: invalid drop sweep");
            Assert.Equal((deer, trees, walls), (Count("Deer"), Count("FirTree"), Count("woodwall")));
        }

        [Fact]
        public void Host_refuses_unknown_prefabs_and_the_wrong_kind_of_prefab()
        {
            Ask("SPAWN|Nope|1|1|0|3|0|3"); Ask("SPAWN|Player|1|1|0|3|0|3", 5); Ask("TREES|Boar|1|1|5|5|0|5|1|0");
            Ask("CROPS|Wood|1|1|1|5|0|5|1|0"); Ask("MASS|Nope|0|1|2|0|3|0|0|6|0|0");
            Replies("DENIED: non-networked or unknown tree prefab", "DENIED: plant prefab must be a networked Plant",
                "DENIED: mass plan must be valid and <=4096 pieces per request");
            // Both SPAWN refusals are counted as log warnings instead of being awaited as a shown
            // reply.
            Assert.True(Until(() => Lines(Since(), "Warning: DENIED: unknown or non-NPC prefab") == 2), Since());
        }

        [Fact]
        public void Host_refuses_each_verb_without_its_grant_and_takes_the_guest_settings_as_grants()
        {
            int deer = Count("Deer");
            try
            {
                // With everything revoked, each verb answers with its own permission refusal.
                lan.Grant(false);
                Ask("SPAWN|Deer|1|1|0|3|0|3"); Ask("CLOCK|6"); Ask("CROPS|sapling_carrot|1|1|1|3|0|3|1|0");
                Ask("ARENA_SERIES|Deer||2|1|0|8|10|0|-5|0|5|5|0|5"); Ask("ADMIN|BAN|" + B64("Troll"));
                Replies("DENIED: host permission required", "DENIED: clock permission", "DENIED: host permission required for farming (CROPS)",
                    "DENIED: host permission required for arena (ARENA_SERIES)", "DENIED: admin permission");
                Assert.Equal(deer, Count("Deer"));
                Assert.False(ZNet.instance.m_bannedList.Contains("Troll"));
                // The server setting counts as a grant on its own: the same SPAWN now succeeds
                // without the revoked permission.
                host.Configure("Server", "AllowGuestCreatures", "true");
                Ask("SPAWN|Deer|1|1|0|3|0|3");
                Replies("OK: NPCs created 1 / 1");
            }
            finally { host.Configure("Server", "AllowGuestCreatures", "false"); lan.Grant(true); }
        }

        [Fact]
        public void Host_rate_limits_each_verb_per_guest_and_caps_spawn_bursts()
        {
            int deer = Count("Deer");
            // The second CLOCK comes at once and is refused by the per-verb interval; WEATHER sent
            // at once still passes, since the limit is kept per verb.
            Ask("CLOCK|6", 310); Ask("CLOCK|7", 0); Ask("WEATHER|", 0);
            Replies("DENIED: action rate limit (CLOCK)", "Normal weather restored.");
            // Twelve spawns of zero deer use up the 12-per-10-s quota without creating anything;
            // the thirteenth, for one deer, is refused.
            for (int i = 0; i < 12; i++) Ask("SPAWN|Deer|0|1|0|3|0|3", 5);
            Ask("SPAWN|Deer|1|1|0|3|0|3", 5);
            Replies("DENIED: spawn safety quota (12 requests / 10s)");
            Assert.Equal(deer, Count("Deer"));
            host.Wait(10.1f); // the ten-second window runs out before the next test asks
        }

        [Fact]
        public void Arena_series_refusals_carry_the_token_and_free_the_guests_start()
        {
            try
            {
                Arena();
                // Spawn points more than 120 m from the guest.
                G("move -95 0 95", "wait 0.6", "click START STAGED WAVES");
                Shows("DENIED: invalid ARENA_SERIES parameters");
                // The refusal is shown as a label and the start button is back, so the guest's
                // page is not left waiting.
                string gui = Gui();
                Assert.Contains("Label \"DENIED: invalid ARENA_SERIES parameters\"", gui);
                Assert.Contains("START STAGED WAVES\" @", gui);
            }
            finally { G("move 0 0 0", "wait 0.6"); }
            // Unknown NPC refused, then one valid 30-wave series accepted, a second refused while
            // the first runs, and ARENA_STOP ends the one that is left.
            Ask("ARENA_SERIES|Nope||2|1|0|8|10|0|-5|0|5|5|0|5");
            Ask("ARENA_SERIES|Deer||30|1|0|90|10|0|-5|0|5|5|0|5");
            Ask("ARENA_SERIES|Deer||30|1|0|90|10|0|-5|0|5|5|0|5");
            Ask("ARENA_STOP");
            Replies("DENIED: ARENA_SERIES unknown/non-networked NPC", "DENIED: this player already runs an ARENA_SERIES", "OK: stopped 1 arena series");
        }
    }
}
