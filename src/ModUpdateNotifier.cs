/*
 * Tracks whether newer mod or launcher builds exist and queues one-shot notices about them, driven
 * by Tick being called every frame on the main thread. Tick starts background tasks that fetch a
 * JSON manifest per channel every 1200 seconds of unscaled time, then collects each finished task
 * on a later tick, so the workers only return a string and never touch instance state. Once a
 * second it also reads a key=value signal file written by the launcher, which supplies the
 * installed launcher version, a locally reported latest version and an in-progress update flag.
 * The launcher feed is polled only after that file has given a valid installed version. Notices
 * are "kind|version" strings, deduplicated per kind and drained through TakeNotice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class ModUpdateNotifier
    {
        /// <summary>
        /// The channel strings must match a manifest's "channel" field, ignoring case, or the
        /// fetched manifest is ignored; the ids are substituted for "{id}" in every configured URL.
        /// </summary>
        const string ModChannel = "release";
        const string ModManifestId = "MOD_MANIFEST_FILE_ID";
        const string LauncherChannel = "launcher-release";
        const string LauncherManifestId = "LAUNCHER_MANIFEST_FILE_ID";
        const string SignalName = "in-game-launcher-release.txt";
        const float FeedIntervalSeconds = 1200f;

        /// <summary>
        /// Holds at most 8 notices; extra ones are dropped, but Enqueue still records them as
        /// announced, so they are not queued again later.
        /// </summary>
        readonly Queue<string> notices = new Queue<string>();
        /// <summary>
        /// Poll times start at zero, so the first Tick starts both feed fetches and reads the
        /// signal file at once.
        /// </summary>
        float nextModPoll;
        float nextLauncherFeedPoll;
        float nextSignalPoll;
        /// <summary>
        /// A task is non-null only while its fetch is outstanding, which limits each feed to one
        /// fetch at a time.
        /// </summary>
        Task<string> pendingMod;
        Task<string> pendingLauncher;
        /// <summary>
        /// Last version queued per kind, compared in Enqueue to suppress repeated notices.
        /// </summary>
        string announcedMod = "";
        string announcedLauncher = "";
        string announcedAutoUpdate = "";
        /// <summary>
        /// The first three launcher values come from the signal file, and remoteLauncherLatest
        /// comes from the launcher feed.
        /// </summary>
        string observedLauncherVersion = "";
        string reportedLauncherLatest = "";
        string remoteLauncherLatest = "";
        bool launcherReportedAvailable;
        long latestUpdateStart;

        internal bool ModAvailable { get; private set; }
        internal bool LauncherAvailable { get; private set; }
        internal bool LauncherUpdating { get { return launcherUpdating; } }
        internal bool Available { get { return ModAvailable || LauncherAvailable; } }
        internal string LatestVersion { get; private set; } = "";
        internal string LatestLauncherVersion { get; private set; } = "";
        bool launcherUpdating;

        internal static bool TryNormalizeVersion(string input, out Version result)
        {
            result = null;
            Version parsed;
            if (!Version.TryParse(input, out parsed) || parsed.Major < 0 || parsed.Minor < 0) return false;
            result = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), 0);
            return true;
        }

        /// <summary>
        /// Gives "" for unparseable input, and otherwise three parts, so "2.1" is shown as "2.1.0".
        /// </summary>
        internal static string DisplayVersion(string value)
        {
            Version parsed;
            return TryNormalizeVersion(value, out parsed) ? parsed.Major + "." + parsed.Minor + "." + parsed.Build : "";
        }

        // The addresses are the Updates.ManifestUrls setting, so a run can point the check elsewhere; it is read
        // on the main thread when the poll starts, not on the worker.
        static string ReadManifest(string id, string urls)
        {
            // Each space-separated URL is tried in order; the first body that passes the size and
            // brace checks is returned, and "" means none did.
            foreach (string url in urls.Replace("{id}", id).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    request.Timeout = 10000;
                    request.ReadWriteTimeout = 10000;
                    request.UserAgent = "HackheimMenu/1.4";
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // ContentLength is -1 when the server does not declare it, so this only
                        // rejects bodies declared over the limit; the undeclared case is handled
                        // by the read below.
                        if (response.ContentLength > 65536) continue;
                        // Reading one character past the 65536 limit detects an over-long body
                        // without reading all of it.
                        char[] buffer = new char[65537];
                        int read = reader.ReadBlock(buffer, 0, buffer.Length);
                        if (read > 65536) continue;
                        string text = new string(buffer, 0, read).Trim();
                        // Only text framed by braces counts as a manifest; anything else falls
                        // through to the next URL.
                        if (text.StartsWith("{", StringComparison.Ordinal) && text.EndsWith("}", StringComparison.Ordinal)) return text;
                    }
                }
                catch (WebException) { }
                catch (IOException) { }
                catch (InvalidOperationException) { }
            }
            return "";
        }

        /// <summary>
        /// Takes the first "field": "value" pair anywhere in the text, matching the key without
        /// regard to case and ignoring nesting; an empty value or one with a quote inside it gives
        /// "".
        /// </summary>
        static string Extract(string json, string field)
        {
            Match match = Regex.Match(json, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>
        /// For "mod", "launcher" and "launcher-start", a version equal to the last one queued for
        /// that kind is skipped; any other kind is always queued while there is room.
        /// </summary>
        void Enqueue(string kind, string version)
        {
            if (kind == "mod") { if (announcedMod == version) return; announcedMod = version; }
            else if (kind == "launcher") { if (announcedLauncher == version) return; announcedLauncher = version; }
            else if (kind == "launcher-start") { if (announcedAutoUpdate == version) return; announcedAutoUpdate = version; }
            if (notices.Count < 8) notices.Enqueue(kind + "|" + version);
        }

        void PollLauncherSignal()
        {
            try
            {
                // The file sits under the local application data folder and is ignored when
                // missing or last written more than a day ago.
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HackheimLauncher", SignalName);
                if (!File.Exists(file)) return;
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalDays > 1d) return;
                string installed = "", latest = "", available = "", updating = "", started = "";
                foreach (string line in File.ReadAllLines(file))
                {
                    int split = line.IndexOf('=');
                    // Lines with no '=' or a leading '=' are skipped; keys are matched exactly,
                    // values are trimmed, and a later duplicate key overrides an earlier one.
                    if (split <= 0) continue;
                    string key = line.Substring(0, split), value = line.Substring(split + 1).Trim();
                    if (key == "installed") installed = value;
                    else if (key == "latest") latest = value;
                    else if (key == "available") available = value;
                    else if (key == "updating") updating = value;
                    else if (key == "started") started = value;
                }
                Version installedVersion;
                // Without a valid installed version the method returns before changing any state,
                // so the last good reading stays in effect.
                if (!TryNormalizeVersion(installed, out installedVersion)) return;
                observedLauncherVersion = installed; launcherReportedAvailable = available == "1"; reportedLauncherLatest = latest;
                long startedAt;
                // An update counts as running only if "updating" is 1 and "started" is a positive
                // Unix time in milliseconds less than 15 minutes (900000 ms) old.
                if (updating == "1" && long.TryParse(started, out startedAt) && startedAt > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt < 15 * 60 * 1000L)
                {
                    // The notice is keyed by the start timestamp, so each distinct update run is
                    // announced once.
                    launcherUpdating = true; latestUpdateStart = startedAt; Enqueue("launcher-start", startedAt.ToString());
                }
                else launcherUpdating = false;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Recomputes the launcher state from scratch. The feed version wins when it parses; the
        /// file's "latest" is used only when the feed value does not parse and the file says
        /// available=1. Example: installed 1.2, feed empty, file latest 1.3 → 1.3.0 &gt; 1.2.0, so
        /// LauncherAvailable is set and "launcher|1.3.0" is queued once.
        /// </summary>
        void RefreshLauncherAvailability()
        {
            LauncherAvailable = false; LatestLauncherVersion = "";
            Version installed;
            if (!TryNormalizeVersion(observedLauncherVersion, out installed)) return;
            string candidate = remoteLauncherLatest;
            Version parsed;
            if (!TryNormalizeVersion(candidate, out parsed) && launcherReportedAvailable && TryNormalizeVersion(reportedLauncherLatest, out parsed)) candidate = reportedLauncherLatest;
            else if (!TryNormalizeVersion(candidate, out parsed)) return;
            if (parsed.CompareTo(installed) <= 0) return;
            LauncherAvailable = true; LatestLauncherVersion = DisplayVersion(candidate); Enqueue("launcher", LatestLauncherVersion);
        }

        /// <summary>
        /// Must run on the main thread, because it reads Time.unscaledTime and the plugin's
        /// setting.
        /// </summary>
        internal void Tick(string installedModVersion)
        {
            if (pendingMod != null && pendingMod.IsCompleted)
            {
                Task<string> task = pendingMod; pendingMod = null;
                // A faulted task yields "" and is treated as no manifest.
                string json = ""; try { json = task.GetAwaiter().GetResult(); } catch (Exception) { }
                // An empty manifest or one from another channel leaves the previous mod state
                // unchanged.
                if (json.Length > 0 && string.Equals(Extract(json, "channel"), ModChannel, StringComparison.OrdinalIgnoreCase))
                {
                    Version installed, remote; string version = Extract(json, "version");
                    // Example: installed "1.4" and remote "1.4.0" normalize to the same value, so
                    // nothing is announced. When the remote is not newer, announcedMod is cleared
                    // so that a later newer version is announced again.
                    if (TryNormalizeVersion(installedModVersion, out installed) && TryNormalizeVersion(version, out remote) && remote.CompareTo(installed) > 0) { ModAvailable = true; LatestVersion = DisplayVersion(version); Enqueue("mod", LatestVersion); }
                    else { ModAvailable = false; LatestVersion = ""; announcedMod = ""; }
                }
            }
            if (pendingMod == null && Time.unscaledTime >= nextModPoll)
            {
                nextModPoll = Time.unscaledTime + FeedIntervalSeconds;
                // The URL setting is read here, on the main thread, and captured by the closure
                // for the worker.
                string urls = Plugin.Instance.UpdateManifestUrls.Value;
                pendingMod = Task.Run(delegate { return ReadManifest(ModManifestId, urls); });
            }
            if (Time.unscaledTime >= nextSignalPoll)
            {
                // RefreshLauncherAvailability runs every second as well; Enqueue's deduplication
                // keeps it from queueing the same version repeatedly.
                nextSignalPoll = Time.unscaledTime + 1f; PollLauncherSignal(); RefreshLauncherAvailability();
            }
            if (pendingLauncher != null && pendingLauncher.IsCompleted)
            {
                Task<string> task = pendingLauncher; pendingLauncher = null;
                string json = ""; try { json = task.GetAwaiter().GetResult(); } catch (Exception) { }
                // An unparseable feed version is stored as is; RefreshLauncherAvailability then
                // falls back to the file's value or reports nothing.
                if (json.Length > 0 && string.Equals(Extract(json, "channel"), LauncherChannel, StringComparison.OrdinalIgnoreCase)) { remoteLauncherLatest = Extract(json, "version"); RefreshLauncherAvailability(); }
            }
            // The launcher feed waits until the signal file has supplied an installed version.
            if (pendingLauncher == null && Time.unscaledTime >= nextLauncherFeedPoll && observedLauncherVersion.Length > 0)
            {
                nextLauncherFeedPoll = Time.unscaledTime + FeedIntervalSeconds;
                string urls = Plugin.Instance.UpdateManifestUrls.Value;
                pendingLauncher = Task.Run(delegate { return ReadManifest(LauncherManifestId, urls); });
            }
        }

        internal string TakeNotice()
        {
            // Returns "" when the queue is empty, so callers loop until they get "".
            return notices.Count > 0 ? notices.Dequeue() : "";
        }

        /// <summary>
        /// Drops queued notices but keeps the announced markers, so the same versions are not
        /// queued again.
        /// </summary>
        internal void AcknowledgeStartupNotices()
        {
            notices.Clear();
        }
    }
}
