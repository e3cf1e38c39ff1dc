/*
 * Queues and runs host-side batch work that guests request: harvesting ripe crops, repairing
 * damaged structures, removing old dropped items, planting crop grids and timed waves of arena
 * NPCs. TryAccept checks a request's fields, the host role and the sender's permission, then
 * builds a Job or Series with its targets or planting points resolved up front. Tick is called
 * repeatedly and rechecks every entry on each call. It handles at most two targets per job every
 * 0.12 seconds of unscaled time and sends a result message when a job finishes or a series ends.
 * Both lists are shared by these methods and are emptied by Reset, or by Tick whenever this
 * instance is not the world owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeltaVik;

/// <summary>
/// Game types and members are resolved by name through GameBridge reflection, so a missing type
/// makes the matching checks fail and the request is denied.
/// </summary>
internal sealed class HostWorldJobs
{
    /// <summary>
    /// MaxJobs limits concurrent batch jobs across all senders; MaxTargets stops a harvest or
    /// maintenance scan once 64 targets are collected, even if more qualify.
    /// </summary>
    private const int MaxJobs = 5, MaxTargets = 64;
    /// <summary>
    /// Invariant culture makes "2.5" parse the same whatever the host locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// parent supplies the arena alive count and the group spawning that Tick uses for series.
    /// </summary>
    private readonly HostWorldActions parent;
    /// <summary>
    /// Holds at most MaxJobs entries and at most one per sender, as enforced by HasSlot.
    /// </summary>
    private readonly List<Job> jobs = new();
    /// <summary>
    /// Holds at most three entries, one per sender, as enforced in TryAccept.
    /// </summary>
    private readonly List<Series> series = new();
    internal HostWorldJobs(HostWorldActions host) => parent = host;

    /// <summary>
    /// The returned instance is stored with each job and series, so Tick can drop entries created
    /// under a different world instance.
    /// </summary>
    private static object World() => GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
    /// <summary>
    /// NaN has to be rejected here because every comparison with NaN is false, so a check such as
    /// "radius &lt; 3 || radius &gt; 25" would let it through.
    /// </summary>
    private static bool Float(string raw, out float n) => float.TryParse(raw, NumberStyles.Float, Inv, out n) && !float.IsNaN(n) && !float.IsInfinity(n);
    /// <summary>
    /// Bounds are inclusive: with min 2 and max 30, "30" passes and "31" fails.
    /// </summary>
    private static bool Integer(string raw, int min, int max, out int n) => int.TryParse(raw, NumberStyles.Integer, Inv, out n) && n >= min && n <= max;
    /// <summary>
    /// Reads three consecutive fields starting at index; the tuple expression assigns v only when
    /// all three parse, so v stays zero on failure.
    /// </summary>
    private static bool Point(string[] a, int index, out Vector3 v)
    {
        v = Vector3.zero;
        return a.Length >= index + 3 && Float(a[index], out float x) && Float(a[index + 1], out float y) && Float(a[index + 2], out float z) && (v = new(x, y, z), true).Item2;
    }
    /// <summary>
    /// Returns null when no scene instance exists or GetPrefab does not yield a GameObject.
    /// </summary>
    private static GameObject Prefab(string name)
    {
        object scene = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
        return scene == null ? null : GameBridge.Call(scene, "GetPrefab", name) as GameObject;
    }
    /// <summary>
    /// Accepts only non-blank names of at most 90 characters that contain no '|' and no newline.
    /// </summary>
    private static bool SafeName(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 90 && value.IndexOf('|') < 0 && value.IndexOf('\n') < 0;
    /// <summary>
    /// True only for an active object whose ZNetView reports both valid and owned by this peer; any
    /// exception from the reflected calls yields false.
    /// </summary>
    private static bool NetworkOwned(Component c)
    {
        if (c == null || !c.gameObject.activeInHierarchy) return false;
        Type view = GameBridge.Type("ZNetView");
        if (view == null) return false;
        Component nv = c.GetComponent(view);
        if (nv == null) return false;
        try { return GameBridge.Call(nv, "IsValid") is bool valid && valid && GameBridge.Call(nv, "IsOwner") is bool owner && owner; }
        catch { return false; }
    }
    /// <summary>
    /// Repair scans and repair steps use this to leave ships and wagons untouched.
    /// </summary>
    private static bool Vehicle(Component c)
    {
        Type ship = GameBridge.Type("Ship"), wagon = GameBridge.Type("Vagon");
        return ship != null && c.GetComponent(ship) != null || wagon != null && c.GetComponent(wagon) != null;
    }
    /// <summary>
    /// Null or unconvertible values become -1, which callers treat as invalid through their health
    /// &lt;= 0 and spawn time &lt; 0 checks.
    /// </summary>
    private static float Number(object value)
    {
        try { return value == null ? -1 : Convert.ToSingle(value, Inv); }
        catch { return -1; }
    }
    /// <summary>
    /// A crop is ready only if its name passes the server's match for the wild setting, m_picked is
    /// not true, CanBePicked does not return false, and this peer owns it. A CanBePicked result
    /// that is not a bool does not block.
    /// </summary>
    private static bool ReadyCrop(Component crop, bool includeWild)
    {
        if (crop == null || !crop.gameObject.activeInHierarchy || !FarmHarvestTools.ServerMatches(FarmHarvestTools.NameOf(crop), includeWild)) return false;
        object picked = GameBridge.Get(crop, "m_picked");
        if (picked is bool already && already) return false;
        try { if (GameBridge.Call(crop, "CanBePicked") is bool canPick && !canPick) return false; }
        catch { return false; }
        return NetworkOwned(crop);
    }
    /// <summary>
    /// Uses the peer's registered player name to find a Player within 12 m of origin with exactly
    /// that name; it returns null when there is no match or when two players match, so an ambiguous
    /// request is refused.
    /// </summary>
    private static Component AuthenticatedActor(long sender, Vector3 origin)
    {
        string actual = Convert.ToString(GameBridge.Get(GameBridge.Call(World(), "GetPeer", sender), "m_playerName"));
        Type player = GameBridge.Type("Player");
        if (player == null || string.IsNullOrWhiteSpace(actual)) return null;
        Component found = null;
        foreach (UnityEngine.Object item in UnityEngine.Object.FindObjectsOfType(player))
        {
            if (item is not Component c || c == null || Vector3.Distance(c.transform.position, origin) > 12f) continue;
            string name = "";
            try { name = Convert.ToString(GameBridge.Call(c, "GetPlayerName")); } catch { }
            if (!string.Equals(actual, name, StringComparison.Ordinal)) continue;
            if (found != null) return null;
            found = c;
        }
        return found;
    }
    /// <summary>
    /// "-" means no filter and returns an empty string. Otherwise the text must be base64 of at
    /// most 160 characters that decodes to at most 60 UTF-8 characters with no newline or '|'. Null
    /// signals invalid input, as distinct from an empty filter.
    /// </summary>
    private static string ParseFilter(string encoded)
    {
        if (encoded == "-") return "";
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 160) return null;
        try
        {
            string raw = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            return raw.Length <= 60 && raw.IndexOf('\n') < 0 && raw.IndexOf('|') < 0 ? raw : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Fails when the global queue is full or the sender already has a job.
    /// </summary>
    private bool HasSlot(long sender)
    {
        if (jobs.Count >= MaxJobs) return false;
        foreach (Job job in jobs) if (job.Sender == sender) return false;
        return true;
    }

    /// <summary>
    /// Maps the job kind to a component type: HARVEST to Pickable, REPAIR to WearNTear, anything
    /// else (LOOT) to ItemDrop. The return value is the number of targets collected into
    /// job.Targets.
    /// </summary>
    private int ScanTargets(Job job, bool wild, string filter)
    {
        Type type = GameBridge.Type(job.Kind == "HARVEST" ? "Pickable" : job.Kind == "REPAIR" ? "WearNTear" : "ItemDrop");
        if (type == null) return 0;
        int seen = 0;
        foreach (UnityEngine.Object item in UnityEngine.Object.FindObjectsOfType(type))
        {
            // seen is incremented before the test, so at most 12000 objects are examined however
            // many exist.
            if (++seen > 12000 || job.Targets.Count >= MaxTargets) break;
            // Squared distances are compared to avoid a square root; a radius of 10 admits objects
            // within 100 squared units.
            if (item is not Component c || c == null || !c.gameObject.activeInHierarchy || Vector3.SqrMagnitude(c.transform.position - job.Origin) > job.Radius * job.Radius) continue;
            if (job.Kind == "HARVEST")
            {
                if (!ReadyCrop(c, wild)) continue;
            }
            else
            {
                if (!NetworkOwned(c)) continue;
                string label = GameBridge.Label(c.gameObject);
                // The filter is a case-insensitive substring match on the object's label; an empty
                // filter admits everything.
                if (!string.IsNullOrEmpty(filter) && label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (job.Kind == "REPAIR")
                {
                    if (Vehicle(c)) continue;
                    float health = Number(GameBridge.Call(c, "GetHealthPercentage"));
                    // Only objects with health strictly between 0 and the threshold fraction are
                    // kept, so intact and unreadable objects are both excluded.
                    if (health <= 0 || health >= job.Threshold) continue;
                }
                else
                {
                    float spawned = Number(GameBridge.Get(c, "m_spawnTime"));
                    // m_spawnTime is compared with Time.time in seconds and age is in minutes. For
                    // example, an item spawned at 100 when Time.time is 350 has age 250/60 ≈ 4.17,
                    // so with Age 5 it is excluded.
                    if (spawned < 0 || spawned > Time.time || (Time.time - spawned) / 60 < job.Age) continue;
                }
            }
            job.Targets.Add(c);
        }
        return job.Targets.Count;
    }

    /// <summary>
    /// Returns false only when the action is not one handled here, so other handlers may take it;
    /// true means the request was consumed and response holds the reply.
    /// </summary>
    internal bool TryAccept(long sender, string[] a, Vector3 origin, bool hasPosition, out string response)
    {
        response = "DENIED: unsupported action";
        if (a.Length == 0) return false;
        string kind = a[0];
        if (kind is not ("HARVEST" or "MAINTAIN" or "CROPS" or "JOB_STOP" or "ARENA_SERIES" or "ARENA_STOP")) return false;
        if (!hasPosition) { response = "DENIED: authenticated position missing"; return true; }
        Plugin plugin = Plugin.Instance;
        // When no plugin exists or this peer is not the world owner, the request is consumed and
        // keeps the default denial text.
        if (plugin == null || !GameBridge.IsWorldOwner()) return true;
        // JOB_STOP maps to an empty capability, so cancelling one's own jobs requires no
        // permission.
        string capability = kind == "HARVEST" ? "harvest" : kind == "MAINTAIN" ? "maintenance" : kind == "CROPS" ? "farming" : kind.StartsWith("ARENA", StringComparison.Ordinal) ? "arena" : "";
        if (capability.Length > 0 && !plugin.TerrainAccess.ServerAllows(sender, capability)) { response = "DENIED: host permission required for " + capability + " (" + kind + ")"; return true; }

        if (kind == "JOB_STOP")
        {
            // Removes every job of this sender; because of HasSlot this is at most one.
            int removed = jobs.RemoveAll(j => j.Sender == sender);
            response = "OK: cancelled " + removed + " pending batch job(s)";
            return true;
        }
        if (kind == "ARENA_STOP")
        {
            int removed = series.RemoveAll(s => s.Sender == sender);
            response = "OK: stopped " + removed + " arena series";
            return true;
        }
        if (kind == "ARENA_SERIES")
        {
            // Expects 15 fields: the action, two optional prefab names of which at least one is
            // given, waves, base size, increment, delay, alive cap, scatter and two points of
            // three floats at fields 9 and 12.
            if (a.Length != 15 || (string.IsNullOrEmpty(a[1]) && string.IsNullOrEmpty(a[2])) ||
                (!string.IsNullOrEmpty(a[1]) && !SafeName(a[1])) || (!string.IsNullOrEmpty(a[2]) && !SafeName(a[2])) || series.Count >= 3)
            { response = "DENIED: invalid ARENA_SERIES or server queue full"; return true; }
            foreach (Series existing in series) if (existing.Sender == sender) { response = "DENIED: this player already runs an ARENA_SERIES"; return true; }
            // Waves 2..30, base size 1..12, increment 0..3, delay 8..90 s, cap 10..100, scatter
            // 0..40, and both spawn points within 120 m of origin.
            if (!Integer(a[3], 2, 30, out int waves) || !Integer(a[4], 1, 12, out int baseSize) || !Integer(a[5], 0, 3, out int increment) ||
                !Float(a[6], out float delay) || delay < 8 || delay > 90 || !Integer(a[7], 10, 100, out int cap) || !Float(a[8], out float scatter) || scatter < 0 || scatter > 40 ||
                !Point(a, 9, out Vector3 first) || !Point(a, 12, out Vector3 second) || Vector3.Distance(origin, first) > 120f || Vector3.Distance(origin, second) > 120f)
            { response = "DENIED: invalid ARENA_SERIES parameters"; return true; }
            // A wave bigger than the alive cap could never spawn, so the series would wait forever.
            if (Mathf.Min(20, baseSize + (waves - 1) * increment) * ((string.IsNullOrEmpty(a[1]) ? 0 : 1) + (string.IsNullOrEmpty(a[2]) ? 0 : 1)) > cap)
            { response = "DENIED: ARENA_SERIES wave larger than the alive cap"; return true; }
            // Each named prefab must have a Character and a ZNetView and must not be a Player.
            Type character = GameBridge.Type("Character"), player = GameBridge.Type("Player"), view = GameBridge.Type("ZNetView");
            GameObject f = string.IsNullOrEmpty(a[1]) ? null : Prefab(a[1]), s = string.IsNullOrEmpty(a[2]) ? null : Prefab(a[2]);
            if (character == null || view == null || !string.IsNullOrEmpty(a[1]) && (f == null || f.GetComponent(character) == null || f.GetComponent(view) == null || player != null && f.GetComponent(player) != null) ||
                !string.IsNullOrEmpty(a[2]) && (s == null || s.GetComponent(character) == null || s.GetComponent(view) == null || player != null && s.GetComponent(player) != null))
            { response = "DENIED: ARENA_SERIES unknown/non-networked NPC"; return true; }
            // The first wave is attempted about 3 seconds after acceptance; Wave starts at 0.
            series.Add(new Series { Sender = sender, World = World(), Origin = origin, First = f, Second = s, FirstPoint = first, SecondPoint = second, Count = waves, BaseSize = baseSize, Increment = increment, AliveCap = cap, Delay = delay, Scatter = scatter, NextStep = Time.unscaledTime + 3 });
            response = "OK: ARENA_SERIES scheduled " + waves + " waves";
            return true;
        }
        // Only CROPS, HARVEST and MAINTAIN take a job slot; series are limited separately above.
        if (!HasSlot(sender)) { response = "DENIED: server batch queue busy"; return true; }
        if (kind == "CROPS")
        {
            // Expects 10 fields: prefab name, rows, columns, spacing, the centre at fields 5..7,
            // and a heading x and z at fields 8 and 9.
            if (a.Length != 10 || !SafeName(a.Length > 1 ? a[1] : null)) { response = "DENIED: crop request format or prefab invalid"; return true; }
            if (!Integer(a[2], 1, 20, out int rows) || !Integer(a[3], 1, 20, out int columns) || rows * columns > 400) { response = "DENIED: crop grid must have 1..20 rows and columns (400 max)"; return true; }
            if (!Float(a[4], out float spacing) || spacing < 0.5f || spacing > 10 || !Point(a, 5, out Vector3 center) || !Float(a[8], out float dx) || !Float(a[9], out float dz)) { response = "DENIED: crop grid spacing, coordinates or heading invalid"; return true; }
            // The centre must be within 145 m of the sender's authenticated position.
            if (Vector3.Distance(origin, center) > 145f) { response = "DENIED: crop grid centre more than 145m away"; return true; }
            GameObject prefab = Prefab(a[1]);
            Type plant = GameBridge.Type("Plant"), view = GameBridge.Type("ZNetView");
            if (prefab == null || plant == null || view == null || prefab.GetComponent(plant) == null || prefab.GetComponent(view) == null) { response = "DENIED: plant prefab must be a networked Plant"; return true; }
            Vector3 direction = new(dx, 0, dz);
            // The heading must be close to unit length: a squared length of 0.8..1.2 is a length
            // of about 0.894..1.095, and it is then normalised.
            if (direction.sqrMagnitude < 0.8f || direction.sqrMagnitude > 1.2f) { response = "DENIED: invalid planting direction"; return true; }
            direction.Normalize();
            // The cross product of up and the heading gives the horizontal axis perpendicular to
            // the rows.
            Vector3 right = Vector3.Cross(Vector3.up, direction).normalized;
            // The large radius only sets how far the sender may drift before Tick drops the job:
            // max(12, 180 + 5) = 185 m.
            Job job = new() { Sender = sender, World = World(), Origin = origin, Kind = kind, Capability = "farming", Radius = 180f, Prefab = prefab };
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    // Cells are centred on the centre point; with 3 columns and spacing 2, the
                    // column offsets along right are -2, 0 and 2.
                    Vector3 guess = center + right * ((column - (columns - 1) * 0.5f) * spacing) + direction * ((row - (rows - 1) * 0.5f) * spacing);
                    // A single cell beyond 175 m rejects the whole request, and points already
                    // collected are discarded with the job.
                    if (Vector3.Distance(origin, guess) > 175f) { response = "DENIED: crop cell more than 175m away"; return true; }
                    // Cells where ground sampling fails are dropped without an error; the sampled
                    // ground point is stored instead of the guessed one.
                    if (TerrainGround.Sample(guess, out Vector3 ground)) job.PlantPoints.Add(ground);
                }
            if (job.PlantPoints.Count == 0) { response = "DENIED: no valid planting ground"; return true; }
            jobs.Add(job);
            response = "OK: CROPS queued " + job.PlantPoints.Count;
            return true;
        }
        if (kind == "HARVEST")
        {
            // Expects a radius of 3..25 and a wild flag of exactly "0" or "1".
            if (a.Length != 3 || !Float(a[1], out float radius) || radius < 3 || radius > 25 || (a[2] != "0" && a[2] != "1")) { response = "DENIED: invalid harvest settings"; return true; }
            // Harvesting calls Interact on behalf of this actor, so a request is refused when no
            // unique matching player is near.
            Component actor = AuthenticatedActor(sender, origin);
            if (actor == null) { response = "DENIED: remote player unavailable for vanilla Pickable.Interact"; return true; }
            Job job = new() { Sender = sender, World = World(), Origin = origin, Kind = kind, Capability = "harvest", Radius = radius, Actor = actor };
            int count = ScanTargets(job, a[2] == "1", "");
            if (count == 0) { response = "DENIED: no server-authorized ripe crops in range"; return true; }
            jobs.Add(job);
            response = "OK: HARVEST queued " + count;
            return true;
        }
        if (kind == "MAINTAIN")
        {
            // Expects a mode of REPAIR or LOOT, a radius of 3..35, a health threshold of 0.25..1,
            // an item age of 5..60 minutes and an encoded filter.
            if (a.Length != 6 || (a[1] != "REPAIR" && a[1] != "LOOT") || !Float(a[2], out float radius) || radius < 3 || radius > 35 ||
                !Float(a[3], out float threshold) || threshold < 0.25f || threshold > 1 || !Float(a[4], out float age) || age < 5 || age > 60) { response = "DENIED: invalid maintenance settings"; return true; }
            string filter = ParseFilter(a[5]);
            if (filter == null) { response = "DENIED: invalid filter"; return true; }
            // Kind becomes the mode rather than MAINTAIN, so ScanTargets and Tick branch on REPAIR
            // and LOOT.
            Job job = new() { Sender = sender, World = World(), Origin = origin, Kind = a[1], Capability = "maintenance", Radius = radius, Threshold = threshold, Age = age };
            int count = ScanTargets(job, false, filter);
            if (count == 0) { response = "DENIED: no server-authorized targets found"; return true; }
            jobs.Add(job);
            response = "OK: MAINTAIN queued " + count;
            return true;
        }
        response = "DENIED: unsupported action";
        return true;
    }

    /// <summary>
    /// Iterates both lists backwards so RemoveAt does not skip the next entry; rpc is only used to
    /// send results.
    /// </summary>
    internal void Tick(object rpc)
    {
        if (!GameBridge.IsWorldOwner()) { jobs.Clear(); series.Clear(); return; }
        object world = World();
        Plugin plugin = Plugin.Instance;
        for (int i = jobs.Count - 1; i >= 0; i--)
        {
            Job job = jobs[i];
            // A job is dropped without a result message if the world changed, the sender
            // disconnected, lost permission or has no position, or moved more than max(12, radius
            // + 5) from origin, for example 15 m for a 10 m harvest.
            if (plugin == null || world != job.World || !TerrainPermissions.IsConnectedPeer(job.Sender) || !plugin.TerrainAccess.ServerAllows(job.Sender, job.Capability) ||
                !HostWorldActions.SenderPosition(job.Sender, out Vector3 position) || Vector3.Distance(position, job.Origin) > Mathf.Max(12, job.Radius + 5)) { jobs.RemoveAt(i); continue; }
            if (Time.unscaledTime < job.NextStep) continue;
            job.NextStep = Time.unscaledTime + 0.12f;
            int total = job.Kind == "CROPS" ? job.PlantPoints.Count : job.Targets.Count;
            // At most two targets are processed per pacing interval, so a 64-target job takes at
            // least 32 intervals, about 3.8 seconds.
            for (int step = 2; step > 0 && job.Cursor < total; step--)
            {
                // The cursor advances before the work, so a target that throws counts as an error
                // and is not retried.
                int index = job.Cursor++;
                try
                {
                    if (job.Kind == "CROPS")
                    {
                        Vector3 point = job.PlantPoints[index];
                        // Points more than 135 m from the sender's current position are skipped.
                        if (Vector3.Distance(position, point) > 135f) { job.Skipped++; continue; }
                        // The plant is placed 0.12 m below the sampled ground point.
                        UnityEngine.Object spawned = UnityEngine.Object.Instantiate(job.Prefab, point - Vector3.up * 0.12f, Quaternion.identity);
                        if (spawned != null) job.Completed++; else job.Errors++;
                        continue;
                    }
                    Component c = job.Targets[index];
                    // Targets are rechecked because since the scan they may have been destroyed,
                    // moved out of radius or changed owner.
                    if (c == null || Vector3.Distance(c.transform.position, job.Origin) > job.Radius || !NetworkOwned(c)) { job.Skipped++; continue; }
                    if (job.Kind == "HARVEST")
                    {
                        // The actor must still be within radius + 2 of the crop; readiness is
                        // rechecked with the wild setting allowed.
                        if (job.Actor == null || Vector3.Distance(job.Actor.transform.position, c.transform.position) > job.Radius + 2 ||
                            !ReadyCrop(c, true)) { job.Skipped++; continue; }
                        object result = GameBridge.Call(c, "Interact", job.Actor, false, false);
                        // Only an Interact call that returns true counts as completed.
                        if (result is bool changed && changed) job.Completed++; else job.Skipped++;
                    }
                    else if (job.Kind == "REPAIR")
                    {
                        if (Vehicle(c)) { job.Skipped++; continue; }
                        float health = Number(GameBridge.Call(c, "GetHealthPercentage"));
                        if (health <= 0 || health >= job.Threshold) { job.Skipped++; continue; }
                        object repaired = GameBridge.Call(c, "Repair");
                        float afterHealth = Number(GameBridge.Call(c, "GetHealthPercentage"));
                        // Health is read before and after Repair. An explicit false from Repair
                        // counts as skipped, and otherwise only a rise of more than 0.001 counts
                        // as completed.
                        if (repaired is bool attempted && !attempted) { job.Skipped++; continue; }
                        if (afterHealth > health + .001f) job.Completed++; else job.Skipped++;
                    }
                    else
                    {
                        float spawned = Number(GameBridge.Get(c, "m_spawnTime"));
                        if (spawned < 0 || spawned > Time.time || (Time.time - spawned) / 60 < job.Age) { job.Skipped++; continue; }
                        // Destroying through ZNetView removes the item over the network; it is
                        // counted as completed without confirmation.
                        GameBridge.Call(c.GetComponent(GameBridge.Type("ZNetView")), "Destroy");
                        job.Completed++;
                    }
                }
                catch (Exception exception)
                {
                    job.Errors++;
                    if (plugin != null) plugin.LogInternalWarning("Guest job " + job.Kind + ": " + exception.GetType().Name);
                }
            }
            // The final message reports completed, skipped and error counts out of the total
            // gathered at acceptance.
            if (job.Cursor >= total)
            {
                TerrainPermissions.Send(rpc, job.Sender, "Hackheim_ServerResult_v1", "OK: " + job.Kind + " finished " + job.Completed + "/" + total + " skipped=" + job.Skipped + " errors=" + job.Errors);
                jobs.RemoveAt(i);
            }
        }
        for (int i = series.Count - 1; i >= 0; i--)
        {
            Series s = series[i];
            // A series is dropped without a message under the same conditions as a job, with a
            // fixed 150 m drift limit.
            if (plugin == null || world != s.World || !TerrainPermissions.IsConnectedPeer(s.Sender) || !plugin.TerrainAccess.ServerAllows(s.Sender, "arena") ||
                !HostWorldActions.SenderPosition(s.Sender, out Vector3 position) || Vector3.Distance(position, s.Origin) > 150f) { series.RemoveAt(i); continue; }
            if (Time.unscaledTime < s.NextStep) continue;
            // Wave size grows by the increment per wave and is capped at 20. With base 4 and
            // increment 2, wave 9 would be 4 + 18 = 22, capped to 20, and with two prefabs that
            // wave needs room for 40 under the alive cap.
            int waveSize = Mathf.Min(20, s.BaseSize + s.Wave * s.Increment);
            // If the new wave would push this sender's alive arena NPCs over the cap, it is
            // retried 5 seconds later without advancing.
            if (parent.ArenaAliveCount(s.Sender) + waveSize * ((s.First != null ? 1 : 0) + (s.Second != null ? 1 : 0)) > s.AliveCap) { s.NextStep = Time.unscaledTime + 5; continue; }
            // Waves 0..2 give 1, waves 3..5 give 2, and from wave 12 on the value stays at 5.
            int rounds = Mathf.Clamp(1 + s.Wave / 3, 1, 5);
            Type character = GameBridge.Type("Character");
            int first = s.First == null ? 0 : parent.SpawnArenaGroup(s.Sender, s.First, s.FirstPoint, waveSize, rounds, s.Scatter, character);
            int second = s.Second == null ? 0 : parent.SpawnArenaGroup(s.Sender, s.Second, s.SecondPoint, waveSize, rounds, s.Scatter, character);
            // Wave is incremented after spawning, so the message shows a 1-based wave number.
            s.Wave++;
            TerrainPermissions.Send(rpc, s.Sender, "Hackheim_ServerResult_v1", "OK: ARENA_SERIES wave " + s.Wave + "/" + s.Count + " A=" + first + " B=" + second);
            // The last wave sends a completion message and removes the series; otherwise the next
            // wave waits Delay seconds.
            if (s.Wave >= s.Count) { TerrainPermissions.Send(rpc, s.Sender, "Hackheim_ServerResult_v1", "OK: ARENA_SERIES completed " + s.Count + " waves"); series.RemoveAt(i); }
            else s.NextStep = Time.unscaledTime + s.Delay;
        }
    }

    /// <summary>
    /// Drops all pending jobs and series without sending result messages.
    /// </summary>
    internal void Reset() { jobs.Clear(); series.Clear(); }

    /// <summary>
    /// Cursor indexes PlantPoints for CROPS and Targets otherwise; Threshold is a health fraction,
    /// Age is in minutes, and NextStep is in unscaled seconds.
    /// </summary>
    private sealed class Job { internal long Sender; internal string Kind, Capability; internal object World; internal Vector3 Origin; internal float Radius, Threshold, Age; internal Component Actor; internal GameObject Prefab; internal List<Component> Targets = new(); internal List<Vector3> PlantPoints = new(); internal int Cursor, Completed, Skipped, Errors; internal float NextStep; }
    /// <summary>
    /// Count is the total number of waves and Wave is the number already spawned; First or Second
    /// is null when that group was not requested.
    /// </summary>
    private sealed class Series { internal long Sender; internal object World; internal GameObject First, Second; internal Vector3 FirstPoint, SecondPoint, Origin; internal int Count, BaseSize, Increment, AliveCap, Wave; internal float Delay, Scatter, NextStep; }
}
