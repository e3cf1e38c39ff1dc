/*
 * Carries guest requests for world changes to the world owner and carries them out there. On a
 * guest, each Request method checks its arguments and the local permission, then sends a
 * '|'-separated payload on the request channel. On the owner, OnRequest applies rate limits, the
 * sender's position and server-side permission, then acts at once or queues a batch, and replies
 * on the result channel; OnResult turns that reply into a localized notice. Tick must run every
 * frame: it registers both handlers on the current routed RPC object, advances the queued build,
 * undo, drop-sweep and creature batches in small budgets, and wipes all state when no routed RPC
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace WeltaVik
{
    // Host-owned actions: every mutation executes on the instance owner.
    internal sealed class HostWorldActions
    {
        /// <summary>
        /// Every number written into or read from a payload uses the invariant culture, so a guest
        /// and a host with different regional settings agree on "1.5".
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Requests travel from guest to owner on this channel and results come back on ReplyRpc;
        /// both names must match on every peer for the link to work.
        /// </summary>
        const string RequestRpc = "Hackheim_ServerAction_v1";
        const string ReplyRpc = "Hackheim_ServerResult_v1";
        /// <summary>
        /// registered is the routed RPC object on which both handlers were registered; Send,
        /// OnRequest and OnResult act only while it equals the current routed object. retryAt
        /// spaces registration attempts, and nextGuestKillSend throttles outgoing KILL requests on
        /// a guest.
        /// </summary>
        object registered; float retryAt; float nextGuestKillSend;
        /// <summary>
        /// Keyed by "sender/action", holding the time of that peer's last accepted request of that
        /// kind; OnRequest uses it to enforce the per-verb minimum interval.
        /// </summary>
        readonly Dictionary<string, float> lastAction = new Dictionary<string, float>();
        /// <summary>
        /// Per sender and spawn-type verb, the timestamps of accepted requests from the last ten
        /// seconds, used for the quota of 12 per 10 s.
        /// </summary>
        readonly Dictionary<string, Queue<float>> actionBursts = new Dictionary<string, Queue<float>>();
        /// <summary>
        /// Creatures spawned by ARENA and ARENA_BOTH, grouped by sender, so that ARENA_CLEAR and
        /// ArenaAliveCount act only on that peer's own creatures; destroyed entries are pruned
        /// lazily.
        /// </summary>
        readonly Dictionary<long, List<GameObject>> arenaEntities =
            new Dictionary<long, List<GameObject>>();

        /// <summary>
        /// A freshly spawned creature whose behaviour change did not apply at once; Tick retries it
        /// every 0.2 s until it applies, the object is gone or the deadline passes.
        /// </summary>
        sealed class PendingNpcBehaviour
        {
            internal GameObject Target; internal bool Friendly, AI;
            internal float Deadline, NextTry;
        }

        /// <summary>
        /// One guest's NPC_AI request. Targets shrinks as creatures are changed or vanish, Changed
        /// and Skipped form the final reply, and World is the network instance at creation,
        /// compared on each tick so a world change cancels the batch.
        /// </summary>
        sealed class GuestNpcBatch
        {
            internal long Sender; internal object World; internal float Deadline, NextTry;
            internal bool Friendly, Enabled; internal int Changed, Skipped;
            internal readonly List<GameObject> Targets = new List<GameObject>();
        }

        /// <summary>
        /// Spawned creatures awaiting a behaviour retry; only ticked on the world owner.
        /// </summary>
        readonly List<PendingNpcBehaviour> pendingNpcBehaviour = new List<PendingNpcBehaviour>();
        /// <summary>
        /// At most one batch per sender, enforced in StartGuestNpcBatch.
        /// </summary>
        readonly List<GuestNpcBatch> pendingGuestNpcBatches = new List<GuestNpcBatch>();

        /// <summary>
        /// Queued placements for MASS or TREES, or queued removals for MASS_UNDO, chosen by Verb.
        /// Cursor is the index of the next element of Positions or UndoObjects; for MASS_UNDO,
        /// Created counts destroyed pieces and the reply text reuses it.
        /// </summary>
        sealed class WorldBatch
        {
            internal long Sender;
            internal object World;
            internal UnityEngine.GameObject Prefab;
            internal readonly System.Collections.Generic.List<MassBuildPlanner.ServerPlacement>
                Positions = new System.Collections.Generic.List<MassBuildPlanner.ServerPlacement>();
            internal int Cursor, Created, Errors;
            internal string Verb;
            /// <summary>
            /// Filled only for MASS batches; once the batch finishes, this list becomes the source
            /// of that sender's later undo.
            /// </summary>
            internal readonly System.Collections.Generic.List<UnityEngine.GameObject> CreatedObjects =
                new System.Collections.Generic.List<UnityEngine.GameObject>();
            internal readonly System.Collections.Generic.List<UnityEngine.GameObject> UndoObjects =
                new System.Collections.Generic.List<UnityEngine.GameObject>();
            /// <summary>
            /// UndoAttempts runs parallel to UndoObjects and counts ownership or destroy attempts
            /// per piece; UndoDeadline caps the whole undo at eight seconds.
            /// </summary>
            internal float UndoDeadline, UndoNextRetry;
            internal int[] UndoAttempts;
        }
        /// <summary>
        /// Holds at most four batches, with at most one per sender, both checked in OnRequest
        /// before adding.
        /// </summary>
        readonly System.Collections.Generic.List<WorldBatch> pendingWorldBatches = new System.Collections.Generic.List<WorldBatch>();
        /// <summary>
        /// The sender's latest finished MASS batch that created pieces. A newer one replaces it,
        /// and queuing an undo removes it, so only the most recent build can be undone, and only
        /// once.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<long, WorldBatch> completedMassByPeer = new System.Collections.Generic.Dictionary<long, WorldBatch>();
        /// <summary>
        /// The whole world-batch queue advances at most once per 0.08 s.
        /// </summary>
        float nextWorldBatchTick;

        /// <summary>
        /// One ground item in a sweep, with the number of failed destroy attempts; it is given up
        /// after 12.
        /// </summary>
        sealed class PendingDrop
        {
            internal Component Item;
            internal int Attempts;
        }

        /// <summary>
        /// One DELETE_DROPS request on the owner. Origin is the sender's position when the request
        /// arrived, Items is capped at 250, and overflow plus failures are counted in Skipped.
        /// </summary>
        sealed class PendingDropSweep
        {
            internal long Sender;
            internal object World;
            internal Vector3 Origin;
            internal float Radius;
            internal float NextTick, Deadline;
            internal int Removed, Skipped;
            internal readonly List<PendingDrop> Items = new List<PendingDrop>();
        }

        readonly List<PendingDropSweep> pendingDropSweeps = new List<PendingDropSweep>();
        /// <summary>
        /// Receives this instance. Its TryAccept gets the first chance at every request that passes
        /// the common checks in OnRequest, and its Tick and Reset are driven from Tick here.
        /// </summary>
        readonly HostWorldJobs guestJobs;

        internal HostWorldActions()
        {
            guestJobs = new HostWorldJobs(this);
        }

        /// <summary>
        /// Finds a method named Register on the RPC object by reflection. Generic definitions with
        /// exactly one type parameter are closed over string to match the string payload. The first
        /// overload taking (string, something that accepts an Action&lt;long,string&gt;) is
        /// invoked. Returns false when none matches; exceptions thrown by Invoke propagate to the
        /// catch in Tick.
        /// </summary>
        static bool Register(object rpc, string name, Action<long, string> callback)
        {
            foreach (MethodInfo m in rpc.GetType().GetMethods(GameBridge.Flags))
            {
                if (m.Name != "Register") continue;
                MethodInfo candidate = m;
                if (candidate.IsGenericMethodDefinition)
                {
                    // Generic overloads with any other number of type parameters cannot take a
                    // single string payload and are skipped.
                    if (candidate.GetGenericArguments().Length != 1) continue;
                    candidate = candidate.MakeGenericMethod(typeof(string));
                }
                ParameterInfo[] pp = candidate.GetParameters();
                // IsInstanceOfType accepts a parameter typed exactly as Action<long,string> or as
                // any type the delegate is assignable to, such as Delegate.
                if (pp.Length == 2 && pp[0].ParameterType == typeof(string) && pp[1].ParameterType.IsInstanceOfType(callback))
                {
                    candidate.Invoke(rpc, new object[] { name, callback });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Per-frame driver, called with the plugin instance. The queue tickers come first, each
        /// with its own spacing; creature behaviour retries follow on the owner; registration is
        /// attempted last.
        /// </summary>
        internal void Tick(Plugin p)
        {
            // No routed RPC means no session. Clearing registered forces re-registration on the
            // next routed object, and clearing the rate-limit maps and every queue means a new
            // session starts with no leftover work or limits.
            object rpc = TerrainPermissions.CurrentRouted();
            if (rpc == null)
            {
                registered = null; retryAt = 0; lastAction.Clear(); actionBursts.Clear();
                arenaEntities.Clear(); pendingNpcBehaviour.Clear();
                pendingGuestNpcBatches.Clear(); pendingWorldBatches.Clear(); completedMassByPeer.Clear(); pendingDropSweeps.Clear();
                guestJobs.Reset();
                return;
            }
            // TickDropSweeps and TickGuestNpcBatches empty their own queues when this peer is not
            // the world owner, and TickWorldBatches drops each batch it examines in that case.
            TickWorldBatches(rpc); TickDropSweeps(rpc, p); TickGuestNpcBatches(rpc, p); guestJobs.Tick(rpc);
            if (GameBridge.IsWorldOwner())
            {
                // Backwards iteration lets RemoveAt run inside the loop without skipping the
                // following entry.
                for (int i = pendingNpcBehaviour.Count - 1; i >= 0; i--)
                {
                    PendingNpcBehaviour entry = pendingNpcBehaviour[i];
                    // Unity's bool conversion of a GameObject is false once it has been destroyed,
                    // so vanished creatures are dropped here along with expired ones.
                    if (!entry.Target || Time.unscaledTime > entry.Deadline)
                    {
                        pendingNpcBehaviour.RemoveAt(i);
                        continue;
                    }
                    if (Time.unscaledTime < entry.NextTry) continue;
                    // The next-try time is set before Apply, so a failed attempt waits 0.2 s; with
                    // the 3-second deadline set at spawn, that allows roughly 15 attempts.
                    entry.NextTry = Time.unscaledTime + 0.2f;
                    if (MobBehaviorTools.Apply(entry.Target, entry.Friendly, entry.AI, "ForestMonsters"))
                        pendingNpcBehaviour.RemoveAt(i);
                }
            }
            // Nothing to do when already registered on this object, or while inside the
            // five-second wait. retryAt is set before trying, so a throw or a partial failure also
            // waits five seconds.
            if (registered == rpc || Time.unscaledTime < retryAt) return;
            retryAt = Time.unscaledTime + 5f;
            try
            {
                // registered is set only when both handlers register, so Send and OnResult stay
                // inactive until the pair is in place.
                if (Register(rpc, RequestRpc, OnRequest) && Register(rpc, ReplyRpc, OnResult)) registered = rpc;
            }
            catch (Exception e) { p.LogInternalWarning("Server action registration: " + e.GetType().Name); }
        }

        /// <summary>
        /// Owner side of DELETE_DROPS. OnRequest passes the sender's current position as origin, so
        /// the sweep centres on the guest, not on a chosen point. The radius must lie in 1..100,
        /// with one sweep per sender. The sweep collects active ItemDrop components inside the
        /// sphere and returns the first reply; TickDropSweeps does the removal.
        /// </summary>
        string StartDropSweep(long sender, Vector3 origin, float radius)
        {
            if (!GameBridge.IsWorldOwner() || radius < 1f || radius > 100f || !AimHelpers.Valid(origin))
                return "DENIED: invalid drop sweep";
            foreach (PendingDropSweep pending in pendingDropSweeps)
                if (pending.Sender == sender) return "DENIED: previous drop cleanup still running";
            Type itemType = GameBridge.Type("ItemDrop");
            if (itemType == null) return "DENIED: ItemDrop component unavailable";
            PendingDropSweep sweep = new PendingDropSweep
            {
                Sender = sender,
                World = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance"),
                Origin = origin, Radius = radius,
                NextTick = Time.unscaledTime, Deadline = Time.unscaledTime + 12f
            };
            // Squared distances avoid a square root per item: a radius of 10 compares against 100.
            float sq = radius * radius;
            foreach (UnityEngine.Object u in UnityEngine.Object.FindObjectsOfType(itemType))
            {
                Component c = u as Component;
                if (!c || !c.gameObject.activeInHierarchy || (c.transform.position - origin).sqrMagnitude > sq) continue;
                // With 300 drops in range, the first 250 found are queued and Skipped becomes 50.
                if (sweep.Items.Count >= 250) { sweep.Skipped++; continue; }
                sweep.Items.Add(new PendingDrop { Item = c });
            }
            if (sweep.Items.Count == 0)
                return sweep.Skipped > 0 ? "DENIED: no removable drops within safety limit" : "DENIED: no ground items within requested radius";
            pendingDropSweeps.Add(sweep);
            return "OK: DROP_SWEEP_QUEUED " + sweep.Items.Count.ToString();
        }

        /// <summary>
        /// Owner side of NPC_AI_TARGET and NPC_AI_RADIUS. MobBehaviorTools.ServerTargets picks the
        /// creatures (one when single is true), and the batch is queued for TickGuestNpcBatches.
        /// The guest therefore gets two replies: this "queued" one and a final count.
        /// </summary>
        string StartGuestNpcBatch(long sender, Vector3 centre, float radius, bool friendly, bool enabled, bool single)
        {
            if (!GameBridge.IsWorldOwner()) return "DENIED: server authority unavailable";
            foreach (GuestNpcBatch pending in pendingGuestNpcBatches)
                if (pending.Sender == sender) return "DENIED: earlier NPC update still running";
            List<GameObject> found = MobBehaviorTools.ServerTargets(centre, radius, single);
            if (found.Count == 0) return "DENIED: no valid creatures in selected area";
            GuestNpcBatch batch = new GuestNpcBatch
            {
                Sender = sender, Friendly = friendly, Enabled = enabled,
                Deadline = Time.unscaledTime + 5f, NextTry = Time.unscaledTime,
                World = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance")
            };
            batch.Targets.AddRange(found);
            pendingGuestNpcBatches.Add(batch);
            return "OK: NPC behaviour queued " + found.Count.ToString();
        }

        /// <summary>
        /// Every 0.15 s per batch, this tries Apply on each remaining target. A batch finishes once
        /// every target is handled or after five seconds, with leftovers counted as skipped.
        /// Example: 4 targets, 3 apply and 1 never does before the deadline, giving "OK: NPC
        /// behaviour updated 3; skipped=1".
        /// </summary>
        void TickGuestNpcBatches(object rpc, Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner()) { pendingGuestNpcBatches.Clear(); return; }
            object world = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            for (int b = pendingGuestNpcBatches.Count - 1; b >= 0; b--)
            {
                GuestNpcBatch batch = pendingGuestNpcBatches[b];
                if (Time.unscaledTime < batch.NextTry) continue;
                batch.NextTry = Time.unscaledTime + 0.15f;
                // A changed world, a disconnected sender or a withdrawn creatures permission
                // cancels the batch without sending any reply.
                if (batch.World != world || !TerrainPermissions.IsConnectedPeer(batch.Sender) ||
                    plugin == null || !plugin.TerrainAccess.ServerAllows(batch.Sender, "creatures"))
                {
                    pendingGuestNpcBatches.RemoveAt(b); continue;
                }
                for (int i = batch.Targets.Count - 1; i >= 0; i--)
                {
                    GameObject target = batch.Targets[i];
                    if (!target) { batch.Skipped++; batch.Targets.RemoveAt(i); continue; }
                    if (MobBehaviorTools.Apply(target, batch.Friendly, batch.Enabled, "ForestMonsters"))
                    { batch.Changed++; batch.Targets.RemoveAt(i); }
                }
                // The batch stays queued while targets remain and the five-second deadline has not
                // passed.
                if (batch.Targets.Count > 0 && Time.unscaledTime < batch.Deadline) continue;
                batch.Skipped += batch.Targets.Count;
                pendingGuestNpcBatches.RemoveAt(b);
                // A DENIED prefix when nothing changed makes the guest's OnResult show a warning
                // instead of a report.
                string reply = (batch.Changed > 0 ? "OK: " : "DENIED: ") + "NPC behaviour updated " +
                    batch.Changed.ToString() + "; skipped=" + batch.Skipped.ToString();
                TerrainPermissions.Send(rpc, batch.Sender, ReplyRpc, reply);
            }
        }

        /// <summary>
        /// Every 0.14 s, each sweep handles up to 20 items. It is cancelled, with a reply when the
        /// sender is still connected, if the world, the connection, the delete permission or the
        /// sender's position is lost. It is also cancelled if the sender is more than radius + 12
        /// from the origin: with radius 10, standing 23 m away cancels it.
        /// </summary>
        void TickDropSweeps(object rpc, Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner())
            {
                pendingDropSweeps.Clear(); return;
            }
            object world = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            for (int b = pendingDropSweeps.Count - 1; b >= 0; b--)
            {
                PendingDropSweep sweep = pendingDropSweeps[b];
                if (Time.unscaledTime < sweep.NextTick) continue;
                sweep.NextTick = Time.unscaledTime + 0.14f;
                Vector3 at = Vector3.zero;
                if (sweep.World != world || !TerrainPermissions.IsConnectedPeer(sweep.Sender) ||
                    plugin == null || !plugin.TerrainAccess.ServerAllows(sweep.Sender, "delete") ||
                    !SenderPosition(sweep.Sender, out at) || Vector3.Distance(at, sweep.Origin) > sweep.Radius + 12f)
                {
                    pendingDropSweeps.RemoveAt(b);
                    if (TerrainPermissions.IsConnectedPeer(sweep.Sender))
                        TerrainPermissions.Send(rpc, sweep.Sender, ReplyRpc, "DENIED: drop cleanup cancelled; world/position/permission changed");
                    continue;
                }
                // The budget is spent per item examined, including skipped ones, so one tick never
                // touches more than 20 entries of a sweep.
                int budget = 20;
                for (int i = sweep.Items.Count - 1; i >= 0 && budget > 0; i--, budget--)
                {
                    PendingDrop drop = sweep.Items[i];
                    Component item = drop.Item;
                    // An item that was destroyed, deactivated or moved out of the sphere since it
                    // was queued counts as skipped rather than retried.
                    if (!item || !item.gameObject.activeInHierarchy ||
                        (item.transform.position - sweep.Origin).sqrMagnitude > sweep.Radius * sweep.Radius)
                    {
                        sweep.Skipped++; sweep.Items.RemoveAt(i); continue;
                    }
                    // When TryDestroy fails, the item is retried on a later tick; 12 failures take
                    // about 1.7 s at 0.14 s spacing, unless the 12-second deadline ends it first.
                    if (ArenaDestroy.TryDestroy(item.gameObject)) { sweep.Removed++; sweep.Items.RemoveAt(i); continue; }
                    if (++drop.Attempts >= 12 || Time.unscaledTime >= sweep.Deadline)
                    { sweep.Skipped++; sweep.Items.RemoveAt(i); }
                }
                // A sweep finishes when its list is empty or the deadline has passed. The reply
                // "DROP_SWEEP_DONE <removed> skipped=<skipped>" is the format OnResult parses.
                if (sweep.Items.Count > 0 && Time.unscaledTime < sweep.Deadline) continue;
                sweep.Skipped += sweep.Items.Count; sweep.Items.Clear(); pendingDropSweeps.RemoveAt(b);
                string reply = (sweep.Removed > 0 ? "OK: " : "DENIED: ") + "DROP_SWEEP_DONE " +
                    sweep.Removed.ToString() + " skipped=" + sweep.Skipped.ToString();
                TerrainPermissions.Send(rpc, sweep.Sender, ReplyRpc, reply);
            }
        }

        /// <summary>
        /// Guest-side transmit. It sends nothing unless the handlers are registered on the current
        /// routed object and the server peer id is nonzero, and returns false so callers can warn.
        /// </summary>
        bool Send(string payload)
        {
            object rpc = TerrainPermissions.CurrentRouted();
            if (rpc == null || rpc != registered) return false;
            long server = TerrainPermissions.ServerPeer(rpc);
            return server != 0 && TerrainPermissions.Send(rpc, server, RequestRpc, payload);
        }

        /// <summary>
        /// The guest checks its bounds first, then sends 12 cells: MASS, prefab, shape, rows,
        /// pitch, yaw and two points of three coordinates each, matching the cmd.Length == 12 test
        /// on the owner. The prefab name travels raw, so a '|' in it would shift every following
        /// cell and is refused here.
        /// </summary>
        internal void RequestMassBuild(string prefab, int shape, int rows, float pitch, float yaw, Vector3 a, Vector3 b)
        {
            if (Plugin.Instance == null) return;
            if (string.IsNullOrEmpty(prefab) || prefab.Length > 90 || prefab.IndexOf('|') >= 0 || shape < 0 || shape > 5 ||
                rows < 1 || rows > 16 || pitch < 0.5f || pitch > 4f || yaw < 0f || yaw > 360f) return;
            RequestCapabilityAction("massbuild", "MASS|" + prefab + "|" + shape.ToString() + "|" + rows.ToString() + "|" +
                pitch.ToString("R", Inv) + "|" + yaw.ToString("R", Inv) + "|" + Coords(a) + "|" + Coords(b));
        }

        /// <summary>
        /// Sends 10 cells: TREES, prefab, rows, cols, spacing, aim x/y/z, then the heading's x and
        /// z. The owner rejects headings whose squared length lies outside 0.8..1.2, so the heading
        /// is sent normalized.
        /// </summary>
        internal void RequestTreePlant(string prefab, int rows, int cols, float spacing, Vector3 aim, Vector3 forward)
        {
            if (string.IsNullOrEmpty(prefab) || prefab.Length > 90 || prefab.IndexOf('|') >= 0 ||
                rows < 1 || rows > 10 || cols < 1 || cols > 10 || spacing < 2f || spacing > 20f) return;
            // A forward vector that is nearly vertical has no usable horizontal direction once
            // flattened, so the request is dropped.
            forward.y = 0f; if (forward.sqrMagnitude < .001f) return; forward.Normalize();
            RequestCapabilityAction("trees", "TREES|" + prefab + "|" + rows.ToString() + "|" + cols.ToString() + "|" +
                spacing.ToString("R", Inv) + "|" + Coords(aim) + "|" + forward.x.ToString("R", Inv) + "|" + forward.z.ToString("R", Inv));
        }

        /// <summary>
        /// float.TryParse with the invariant culture accepts "NaN" and "Infinity", so those values
        /// are rejected explicitly.
        /// </summary>
        static bool ParseFloat(string text, out float result)
        {
            return float.TryParse(text, NumberStyles.Float, Inv, out result) && !float.IsNaN(result) && !float.IsInfinity(result);
        }

        /// <summary>
        /// Looks up a networked prefab by name on the scene singleton, trying the "instance" member
        /// first and then "m_instance"; returns null when the scene is missing or the id is empty.
        /// </summary>
        static GameObject ServerPrefab(string id)
        {
            object scene = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
            return scene == null || string.IsNullOrEmpty(id) ? null : GameBridge.Call(scene, "GetPrefab", id) as GameObject;
        }

        /// <summary>
        /// Advances every queued MASS, TREES and MASS_UNDO batch by at most three elements per
        /// tick. At one tick per 0.08 s, a 300-piece plan needs 100 ticks, so at least about 8 s.
        /// </summary>
        void TickWorldBatches(object rpc)
        {
            if (pendingWorldBatches.Count == 0 || Time.unscaledTime < nextWorldBatchTick) return;
            nextWorldBatchTick = Time.unscaledTime + 0.08f;
            object currentWorld = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            for (int index = pendingWorldBatches.Count - 1; index >= 0; index--)
            {
                WorldBatch batch = pendingWorldBatches[index];
                // A batch is dropped without any reply when ownership, the world instance, the
                // sender's connection or the permission changes. TREES checks the trees
                // permission; MASS and MASS_UNDO check massbuild.
                if (!GameBridge.IsWorldOwner() || currentWorld != batch.World ||
                    !TerrainPermissions.IsConnectedPeer(batch.Sender) || Plugin.Instance == null ||
                    !Plugin.Instance.TerrainAccess.ServerAllows(batch.Sender, batch.Verb == "TREES" ? "trees" : "massbuild"))
                {
                    pendingWorldBatches.RemoveAt(index); continue;
                }
                // Undo batches also keep their own 0.15 s spacing, which gives ownership claims
                // time to take effect.
                if (batch.Verb == "MASS_UNDO" && Time.unscaledTime < batch.UndoNextRetry) continue;
                if (batch.Verb == "MASS_UNDO") batch.UndoNextRetry = Time.unscaledTime + 0.15f;
                int budget = 3;
                int total = batch.Verb == "MASS_UNDO" ? batch.UndoObjects.Count : batch.Positions.Count;
                while (budget-- > 0 && batch.Cursor < total)
                {
                    if (batch.Verb == "MASS_UNDO")
                    {
                        int undoIndex = batch.Cursor++;
                        GameObject pieceObject = batch.UndoObjects[undoIndex];
                        // A piece already destroyed by other means counts as an error and the
                        // cursor moves on.
                        if (!pieceObject) { batch.Errors++; continue; }
                        try
                        {
                            Type viewType = GameBridge.Type("ZNetView");
                            Component view = viewType == null ? null : pieceObject.GetComponent(viewType);
                            if (view == null || !Convert.ToBoolean(GameBridge.Call(view, "IsValid"))) { batch.Errors++; continue; }
                            // The view is destroyed only once this peer owns it; ownership is
                            // claimed and then checked again.
                            if (!Convert.ToBoolean(GameBridge.Call(view, "IsOwner")))
                            {
                                GameBridge.Call(view, "ClaimOwnership");
                                if (!Convert.ToBoolean(GameBridge.Call(view, "IsOwner")))
                                {
                                    // The cursor is rewound to this piece and the loop breaks, so
                                    // the same piece is retried on a later tick. It becomes an
                                    // error only after 20 attempts or the eight-second deadline.
                                    batch.UndoAttempts[undoIndex]++;
                                    if (batch.UndoAttempts[undoIndex] < 20 && Time.unscaledTime < batch.UndoDeadline)
                                    { batch.Cursor = undoIndex; break; }
                                    batch.Errors++; continue;
                                }
                            }
                            // For undo, Created counts destroyed pieces, which the completion
                            // reply reports.
                            GameBridge.Call(view, "Destroy"); batch.Created++;
                        }
                        catch
                        {
                            // An exception follows the same retry rule as a failed ownership
                            // claim.
                            batch.UndoAttempts[undoIndex]++;
                            if (batch.UndoAttempts[undoIndex] < 20 && Time.unscaledTime < batch.UndoDeadline)
                            { batch.Cursor = undoIndex; break; }
                            batch.Errors++;
                        }
                        continue;
                    }
                    // The cursor advances before Instantiate, so a placement that throws is
                    // counted as an error and is not retried.
                    MassBuildPlanner.ServerPlacement position = batch.Positions[batch.Cursor++];
                    try
                    {
                        GameObject piece = UnityEngine.Object.Instantiate(batch.Prefab, position.Position, position.Rotation);
                        // Only MASS records its pieces for a later undo; TREES batches cannot be
                        // undone.
                        if (piece) { batch.Created++; if (batch.Verb == "MASS") batch.CreatedObjects.Add(piece); } else batch.Errors++;
                    }
                    catch (Exception) { batch.Errors++; }
                }
                // On completion, a MASS batch that created pieces becomes the sender's undoable
                // build. The reply reads, for example, "OK: MASS completed 28/30, errors=2"; an
                // undo that destroyed nothing is prefixed DENIED.
                if (batch.Cursor >= total)
                {
                    if (batch.Verb == "MASS" && batch.CreatedObjects.Count > 0)
                        completedMassByPeer[batch.Sender] = batch;
                    string done = (batch.Verb == "MASS_UNDO" && batch.Created == 0 ? "DENIED: " : "OK: ") + batch.Verb + " completed " +
                        batch.Created.ToString() + "/" + total.ToString() + ", errors=" + batch.Errors.ToString();
                    TerrainPermissions.Send(rpc, batch.Sender, ReplyRpc, done);
                    pendingWorldBatches.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Guest side of KILL, limited to one send per 0.5 s here, while the owner also enforces
        /// 0.35 s per sender. The radius is clamped to 5..150, the range the owner accepts, and the
        /// owner centres the cleanup on the sender's position, not on an aim point.
        /// </summary>
        internal void RequestHostileCleanup(float radius)
        {
            if (Time.unscaledTime < nextGuestKillSend) return;
            nextGuestKillSend = Time.unscaledTime + 0.5f;
            Plugin p = Plugin.Instance;
            if (p == null) return;
            if (!p.TerrainAccess.Allowed("combat")) { p.Warn(p.T("Хост не разрешил боевые команды.", "Host has not permitted combat actions.")); return; }
            radius = Mathf.Clamp(radius, 5f, 150f);
            if (!Send("KILL|" + radius.ToString("R", Inv)))
            { p.Warn(p.T("Не удалось отправить запрос хосту.", "Could not send action request to host.")); return; }
            p.Report(p.T("Запрос на уничтожение врагов отправлен хосту.", "Requested enemy cleanup from host."));
        }

        /// <summary>
        /// Sends a 10-cell SPAWN payload with both behaviour flags. The limits here (amount 1..12,
        /// level 1..3, scatter 0..12) match the owner's limits for non-arena spawns. CR and LF are
        /// refused in the id as well as '|'.
        /// </summary>
        internal void RequestNpcSpawn(string id, int amount, int level, float scatter, Vector3 anchor, bool friendly, bool aiEnabled)
        {
            Plugin p = Plugin.Instance;
            if (p == null) return;
            if (!p.TerrainAccess.Allowed("creatures"))
            {
                p.Warn(p.T("Хост не разрешил создание существ.", "Host has not permitted NPC spawning."));
                return;
            }
            if (id == null || id.Length > 90 || id.IndexOf('|') >= 0 || id.IndexOf('\n') >= 0 ||
                id.IndexOf('\r') >= 0 || amount < 1 || amount > 12 || level < 1 || level > 3 ||
                scatter < 0f || scatter > 12f)
            {
                p.Warn(p.T("Недопустимые параметры спавна.", "Invalid NPC spawn request."));
                return;
            }
            // Cell order is SPAWN, id, amount, level, scatter, anchor x/y/z, friendly, AI; the
            // owner reads the flags from cells 8 and 9.
            string msg = "SPAWN|" + id + "|" + amount.ToString() + "|" + level.ToString() + "|" +
                scatter.ToString("R", Inv) + "|" + anchor.x.ToString("R", Inv) + "|" +
                anchor.y.ToString("R", Inv) + "|" + anchor.z.ToString("R", Inv) + "|" +
                (friendly ? "1" : "0") + "|" + (aiEnabled ? "1" : "0");
            if (!Send(msg))
            {
                p.Warn(p.T("Хост недоступен. Проверь установленную серверную часть мода.", "Host unavailable; ensure Hackheim is installed server-side."));
                return;
            }
            p.Report(p.T("Запрос на создание NPC отправлен хосту.", "NPC spawn request sent to host."));
        }

        /// <summary>
        /// The shared guest path for capability commands. Without the local permission, it asks the
        /// host for it through TerrainAccess.Request and sends nothing. Otherwise it sends and
        /// shows a notice, and the owner checks the permission again with ServerAllows.
        /// </summary>
        void RequestCapabilityAction(string capability, string payload)
        {
            Plugin p = Plugin.Instance; if (p == null) return;
            if (!p.TerrainAccess.Allowed(capability)) { p.TerrainAccess.Request(capability); return; }
            if (!Send(payload))
            { p.Warn(p.T("Не удалось отправить команду хосту.", "Unable to send command to host.")); return; }
            p.ShowInfo(p.T("Действие передано хосту: ", "Action sent to host: ") + TerrainPermissions.Caption(capability, p.RU));
        }

        internal void RequestTame(Vector3 target)
        {
            // Sends the aim point only; the owner passes it to the taming tool together with the
            // sender's position.
            RequestCapabilityAction("tame", "TAME|" + Coords(target));
        }

        internal void RequestDeleteTarget(string objectId, Vector3 target)
        {
            // The id is Base64-encoded; on the owner, Decode yields an empty id when the decoded
            // text exceeds 100 characters or contains '|' or a newline.
            if (string.IsNullOrWhiteSpace(objectId) || objectId.Length > 100 || !AimHelpers.Valid(target)) return;
            RequestCapabilityAction("delete", "DELETE_TARGET|" + Encode(objectId) + "|" + Coords(target));
        }

        internal void RequestDeleteDrops(float radius)
        {
            // The owner sweeps around the sender's own position, so only the radius is sent, and
            // StartDropSweep rechecks the same 1..100 range.
            if (radius < 1f || radius > 100f) return;
            RequestCapabilityAction("delete", "DELETE_DROPS|" + radius.ToString("R", Inv));
        }

        internal void RequestDeleteArea(Vector3 a, Vector3 b, Vector3 c, float height)
        {
            // Three corner points plus a height of 1..60 make up the 11-cell DELETE_AREA payload.
            if (!AimHelpers.Valid(a) || !AimHelpers.Valid(b) || !AimHelpers.Valid(c) || height < 1f || height > 60f) return;
            RequestCapabilityAction("delete", "DELETE_AREA|" + Coords(a) + "|" + Coords(b) + "|" + Coords(c) + "|" + height.ToString("R", Inv));
        }

        internal void RequestNpcBehavior(Vector3 target, float radius, bool friendly, bool enabled, bool single)
        {
            // In radius mode, the owner accepts the target only within 2 m of the sender's
            // position; in single-target mode, the limit is 85 m.
            if (!AimHelpers.Valid(target) || radius < 0f || radius > 50f) return;
            RequestCapabilityAction("creatures", (single ? "NPC_AI_TARGET" : "NPC_AI_RADIUS") + "|" + Coords(target) + "|" +
                radius.ToString("R", Inv) + "|" + (friendly ? "1" : "0") + "|" + (enabled ? "1" : "0"));
        }

        /// <summary>
        /// The limits here (amount 1..20, level 1..5, scatter 0..40) match the owner's arena
        /// limits.
        /// </summary>
        internal void RequestArenaWave(string prefab, int amount, int level, float scatter, Vector3 at)
        {
            if (string.IsNullOrWhiteSpace(prefab) || prefab.Length > 90 || prefab.IndexOf('|') >= 0 ||
                amount < 1 || amount > 20 || level < 1 || level > 5 || scatter < 0f || scatter > 40f) return;
            RequestCapabilityAction("arena", "ARENA|" + prefab + "|" + amount.ToString() + "|" + level.ToString() + "|" + scatter.ToString("R", Inv) + "|" + Coords(at));
        }
        /// <summary>
        /// Sends 12 cells: the two prefabs, the shared count, level and scatter, and an anchor
        /// point for each side.
        /// </summary>
        internal void RequestArenaBoth(string sideA, string sideB, int amount, int level, float scatter, Vector3 a, Vector3 b)
        {
            if (string.IsNullOrWhiteSpace(sideA) || string.IsNullOrWhiteSpace(sideB) ||
                sideA.Length > 90 || sideB.Length > 90 || sideA.IndexOf('|') >= 0 || sideB.IndexOf('|') >= 0 ||
                amount < 1 || amount > 20 || level < 1 || level > 5 || scatter < 0f || scatter > 40f) return;
            RequestCapabilityAction("arena", "ARENA_BOTH|" + sideA + "|" + sideB + "|" + amount.ToString() + "|" + level.ToString() + "|" + scatter.ToString("R", Inv) + "|" + Coords(a) + "|" + Coords(b));
        }
        internal void RequestArenaClear()
        {
            // The owner removes only creatures it recorded as spawned by this sender's arena
            // commands.
            RequestCapabilityAction("arena", "ARENA_CLEAR");
        }

        internal void RequestClock(float hour)
        {
            // The hour is sent unchecked. The owner rejects only NaN and infinity and leaves the
            // rest to HostSetClock, and OnResult wraps the confirmed hour into 24 hours for
            // display.
            RequestCapabilityAction("clock", "CLOCK|" + hour.ToString("R", Inv));
        }

        internal void RequestWeather(string weather)
        {
            RequestCapabilityAction("weather", "WEATHER|" + Encode(weather));
        }

        internal void RequestEventStart(string eventName)
        {
            RequestCapabilityAction("events", "EVENT_START|" + Encode(eventName));
        }

        internal void RequestEventStop()
        {
            RequestCapabilityAction("events", "EVENT_STOP");
        }

        internal void RequestForceTeleport(string playerName)
        {
            // The owner summons the named player to a point offset by (2, 2, 0) from the sender's
            // position.
            RequestCapabilityAction("forceTeleport", "FORCE|" + Encode(playerName));
        }

        internal void RequestAdminAction(string verb, string playerName)
        {
            // Only these three verbs are sent; the owner maps each one to the matching AdminTools
            // call.
            if (verb != "KICK" && verb != "BAN" && verb != "UNBAN") return;
            RequestCapabilityAction("admin", "ADMIN|" + verb + "|" + Encode(playerName));
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes, with null treated as empty. The Base64 alphabet has no '|',
        /// so free text cannot split the payload.
        /// </summary>
        static string Encode(string s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? "")); }
        /// <summary>
        /// Caps the encoded text at 300 characters. Convert.FromBase64String throws FormatException
        /// on malformed input; OnRequest catches it and replies "DENIED: FormatException".
        /// </summary>
        static string Decode(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 300) return "";
            string v = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
            return v.Length <= 100 && v.IndexOf('|') < 0 && v.IndexOf('\n') < 0 ? v : "";
        }

        /// <summary>
        /// Three '|'-separated cells in round-trip "R" format, so the owner parses back exactly the
        /// same floats.
        /// </summary>
        static string Coords(Vector3 p) { return p.x.ToString("R", Inv) + "|" + p.y.ToString("R", Inv) + "|" + p.z.ToString("R", Inv); }
        /// <summary>
        /// Reads cells start..start+2 as a point. It returns false, leaving p at zero, when fewer
        /// cells exist or any value is not a finite number.
        /// </summary>
        static bool ParsePoint(string[] cells, int start, out Vector3 p)
        {
            p = Vector3.zero;
            if (cells.Length < start + 3 || !float.TryParse(cells[start], NumberStyles.Float, Inv, out float x) ||
                !float.TryParse(cells[start + 1], NumberStyles.Float, Inv, out float y) ||
                !float.TryParse(cells[start + 2], NumberStyles.Float, Inv, out float z) ||
                float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) ||
                float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
            p = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Reads the peer's reference position from the network instance, through GetRefPos or else
        /// the m_refPos field. It returns false for an unknown peer, a non-Vector3 value,
        /// non-finite coordinates or any exception.
        /// </summary>
        internal static bool SenderPosition(long sender, out Vector3 center)
        {
            center = Vector3.zero;
            try
            {
                object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
                object peer = GameBridge.Call(net, "GetPeer", sender);
                if (peer == null) return false;
                object raw = GameBridge.Call(peer, "GetRefPos") ?? GameBridge.Get(peer, "m_refPos");
                if (!(raw is Vector3)) return false;
                center = (Vector3)raw;
                return !float.IsNaN(center.x) && !float.IsNaN(center.y) && !float.IsNaN(center.z) &&
                    !float.IsInfinity(center.x) && !float.IsInfinity(center.y) && !float.IsInfinity(center.z);
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes count attempts, each at a random point in a disc of radius scatter around center.
        /// Taking the square root of a uniform draw spreads the points evenly over the disc's area
        /// instead of bunching them at the centre. Points without a ground sample are skipped, so
        /// the result can be lower than count; every spawned creature joins the sender's arena
        /// group.
        /// </summary>
        internal int SpawnArenaGroup(long sender, GameObject prefab, Vector3 center, int count, int level, float scatter, Type character)
        {
            System.Random random = new System.Random();
            int spawned = 0;
            if (!arenaEntities.TryGetValue(sender, out List<GameObject> group))
                arenaEntities[sender] = group = new List<GameObject>();
            for (int i = 0; i < count; i++)
            {
                double angle = random.NextDouble() * Math.PI * 2.0;
                float distance = scatter * (float)Math.Sqrt(random.NextDouble());
                if (!TerrainGround.Sample(center + new Vector3((float)Math.Cos(angle) * distance, 0f,
                        (float)Math.Sin(angle) * distance), out Vector3 position)) continue;
                // Spawns 1.2 units above the sampled ground.
                GameObject npc = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 1.2f, Quaternion.identity);
                if (!npc) continue;
                // A failed SetLevel is ignored, and the creature keeps its default level.
                if (level > 1) { try { GameBridge.Call(npc.GetComponent(character), "SetLevel", level); } catch { } }
                group.Add(npc); spawned++;
            }
            return spawned;
        }

        /// <summary>
        /// Prunes destroyed creatures from the sender's group while counting the live ones.
        /// </summary>
        internal int ArenaAliveCount(long sender)
        {
            if (!arenaEntities.TryGetValue(sender, out List<GameObject> group)) return 0;
            int alive = 0;
            for (int i = group.Count - 1; i >= 0; i--)
                if (!group[i]) group.RemoveAt(i); else alive++;
            return alive;
        }

        internal void RequestMassUndo()
        {
            // The owner accepts this only if the sender's last completed MASS build still exists
            // in the same world.
            RequestCapabilityAction("massbuild", "MASS_UNDO");
        }

        internal void RequestHarvest(float radius, bool forage)
        {
            // The radius is clamped to 3..25; the forage flag is sent as "1" or "0".
            RequestCapabilityAction("harvest", "HARVEST|" + Mathf.Clamp(radius, 3f, 25f).ToString("R", Inv) + "|" + (forage ? "1" : "0"));
        }

        /// <summary>
        /// Only REPAIR and LOOT are sent. The filter is limited to 60 characters and
        /// Base64-encoded, and an empty filter is sent as "-" so the cell is never empty. Radius,
        /// threshold and minutes are clamped before sending.
        /// </summary>
        internal void RequestMaintenance(string operation, float radius, float threshold, float minutes, string filter)
        {
            if (operation != "REPAIR" && operation != "LOOT") return;
            string safeFilter = filter ?? "";
            if (safeFilter.Length > 60) return;
            string encodedFilter = safeFilter.Length == 0 ? "-" : Encode(safeFilter);
            RequestCapabilityAction("maintenance", "MAINTAIN|" + operation + "|" + Mathf.Clamp(radius, 3f, 35f).ToString("R", Inv) + "|" +
                Mathf.Clamp(threshold, 0.25f, 1f).ToString("R", Inv) + "|" +
                Mathf.Clamp(minutes, 5f, 60f).ToString("R", Inv) + "|" + encodedFilter);
        }

        internal void RequestCropPlant(string prefab, int cols, int rows, float space, Vector3 anchor, Vector3 forward)
        {
            if (string.IsNullOrEmpty(prefab) || prefab.Length > 90 || prefab.IndexOf('|') >= 0) return;
            forward.y = 0f;
            if (forward.sqrMagnitude < .001f) return;
            forward.Normalize();
            // The payload writes rows before cols, the reverse of this method's parameter order.
            RequestCapabilityAction("farming", "CROPS|" + prefab + "|" + rows.ToString() + "|" + cols.ToString() + "|" +
                space.ToString("R", Inv) + "|" + Coords(anchor) + "|" + forward.x.ToString("R", Inv) + "|" + forward.z.ToString("R", Inv));
        }

        /// <summary>
        /// Sent with no local permission check; a warning appears only when the send itself fails.
        /// </summary>
        internal void RequestJobStop()
        {
            Plugin p = Plugin.Instance;
            if (!Send("JOB_STOP") && p != null) p.Warn(p.T("Не удалось отправить отмену хосту.", "Could not send cancel request to host."));
        }

        /// <summary>
        /// Returns true only when the request was sent. Unlike RequestCapabilityAction, it asks for
        /// the arena permission and returns false when that is missing. One side may be empty, but
        /// not both. The payload has 14 cells: the two sides, count, size, increment, delay, cap,
        /// scatter and two anchor points.
        /// </summary>
        internal bool RequestArenaSeries(string sideA, string sideB, int count, int size, int increment,
            float delay, int cap, float scatter, Vector3 first, Vector3 second)
        {
            Plugin p = Plugin.Instance; if (p == null) return false;
            if (!p.TerrainAccess.Allowed("arena")) { p.TerrainAccess.Request("arena"); return false; }
            if (((string.IsNullOrEmpty(sideA) && string.IsNullOrEmpty(sideB)) ||
                sideA.IndexOf('|') >= 0 || sideB.IndexOf('|') >= 0 || sideA.Length > 90 || sideB.Length > 90 ||
                count < 2 || count > 30 || size < 1 || size > 12 || increment < 0 || increment > 3 ||
                delay < 8f || delay > 90f || cap < 10 || cap > 100 || scatter < 0f || scatter > 40f)) return false;
            string payload = "ARENA_SERIES|" + sideA + "|" + sideB + "|" + count.ToString() + "|" +
                size.ToString() + "|" + increment.ToString() + "|" + delay.ToString("R", Inv) + "|" +
                cap.ToString() + "|" + scatter.ToString("R", Inv) + "|" + Coords(first) + "|" + Coords(second);
            if (!Send(payload)) { p.Warn(p.T("Нет связи с серверным модулем арены.", "Arena server service is unavailable.")); return false; }
            p.Report(p.T("Запрос серии волн отправлен хосту.", "Arena series request sent to host."));
            return true;
        }

        internal void RequestArenaStop()
        {
            RequestCapabilityAction("arena", "ARENA_STOP");
        }

        /// <summary>
        /// Owner-side handler for every request. The guards before the try send nothing back. After
        /// them, the finally block hands result to Send on every exit from the try, including early
        /// returns, which carry the last result assigned. For example, a payload over 500
        /// characters returns inside the try, so "DENIED: invalid request" is sent.
        /// </summary>
        void OnRequest(long sender, string payload)
        {
            Plugin p = Plugin.Instance;
            if (p == null || !GameBridge.IsWorldOwner() || !TerrainPermissions.IsConnectedPeer(sender)) return;
            object requestRpc = TerrainPermissions.CurrentRouted();
            if (requestRpc == null || requestRpc != registered) return;
            string result = "DENIED: invalid request";
            try
            {
                if (payload == null || payload.Length > 500) return;
                string[] cmd = payload.Split('|');
                if (cmd.Length == 0) return;
                string action = cmd[0];
                // Limits apply per sender and per verb: spawn-type verbs 0.12 s, ARENA_CLEAR 0.4
                // s, KILL 0.35 s and everything else 1.5 s. Two TAME requests 1 s apart deny the
                // second.
                string rateKey = sender.ToString(Inv) + "/" + action;
                float interval = action == "SPAWN" || action == "ARENA" || action == "ARENA_BOTH" ? 0.12f :
                    action == "ARENA_CLEAR" ? 0.4f : action == "KILL" ? 0.35f : 1.5f;
                float now = Time.unscaledTime;
                // Denied requests do not update lastAction, so the interval is measured from the
                // last accepted request.
                if (lastAction.TryGetValue(rateKey, out float last) && now - last < interval)
                { result = "DENIED: action rate limit (" + action + ")"; return; }
                // Timestamps older than 10 s leave the queue first, and the 13th spawn request
                // within 10 s is refused. With the 0.12 s interval, 12 requests already span at
                // least about 1.3 s.
                if (action == "SPAWN" || action == "ARENA" || action == "ARENA_BOTH")
                {
                    if (!actionBursts.TryGetValue(rateKey, out var burst)) actionBursts[rateKey] = burst = new Queue<float>();
                    while (burst.Count > 0 && now - burst.Peek() > 10f) burst.Dequeue();
                    if (burst.Count >= 12) { result = "DENIED: spawn safety quota (12 requests / 10s)"; return; }
                    burst.Enqueue(now);
                }
                // The time is recorded before the command runs, so a request that later fails
                // validation still counts toward the interval.
                lastAction[rateKey] = now;
                Vector3 playerPosition;
                // The listed verbs need the sender's position for distance limits or as their
                // centre. CLOCK, WEATHER, EVENT_STOP, ADMIN and MASS_UNDO are not in the list;
                // MASS_UNDO reads the position itself.
                bool senderPositionKnown = SenderPosition(sender, out playerPosition);
                if ((cmd[0] == "KILL" || cmd[0] == "SPAWN" || cmd[0] == "ARENA" || cmd[0] == "ARENA_BOTH" ||
                    cmd[0] == "TAME" || cmd[0] == "EVENT_START" || cmd[0] == "FORCE" || cmd[0] == "MASS" ||
                    cmd[0] == "TREES" || cmd[0] == "CROPS" || cmd[0] == "HARVEST" || cmd[0] == "MAINTAIN" || cmd[0] == "JOB_STOP" ||
                    cmd[0] == "ARENA_SERIES" || cmd[0] == "ARENA_STOP" || cmd[0] == "NPC_AI_TARGET" ||
                    cmd[0] == "NPC_AI_RADIUS" || cmd[0] == "DELETE_TARGET" || cmd[0] == "DELETE_DROPS" || cmd[0] == "DELETE_AREA") && !senderPositionKnown)
                { result = "DENIED: sender position unavailable (" + cmd[0] + ")"; return; }
                // When the job helper claims the command, its result is the reply and nothing
                // below runs.
                if (guestJobs.TryAccept(sender, cmd, playerPosition, senderPositionKnown, out result)) return;
                // Undo needs the sender's last completed MASS batch in the same world, no running
                // batch from that sender, and every surviving piece within 90 m of the sender.
                if (cmd.Length == 1 && cmd[0] == "MASS_UNDO")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "massbuild")) { result = "DENIED: mass building permission required"; return; }
                    if (!completedMassByPeer.TryGetValue(sender, out WorldBatch previous) ||
                        previous.CreatedObjects.Count == 0 || previous.World != (GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance")))
                    { result = "DENIED: no last guest build to undo in this world"; return; }
                    foreach (WorldBatch active in pendingWorldBatches)
                        if (active.Sender == sender) { result = "DENIED: finish previous batch first"; return; }
                    if (!SenderPosition(sender, out Vector3 undoAt)) { result = "DENIED: player position unavailable"; return; }
                    foreach (GameObject piece in previous.CreatedObjects)
                        if (piece && Vector3.Distance(undoAt, piece.transform.position) > 90f)
                        { result = "DENIED: construction too far to undo"; return; }
                    WorldBatch undo = new WorldBatch { Sender = sender, World = previous.World, Verb = "MASS_UNDO", UndoDeadline = Time.unscaledTime + 8f };
                    undo.UndoObjects.AddRange(previous.CreatedObjects);
                    undo.UndoAttempts = new int[undo.UndoObjects.Count];
                    // The record is removed before the undo is queued, so the same build cannot be
                    // queued for undo twice.
                    completedMassByPeer.Remove(sender);
                    pendingWorldBatches.Add(undo);
                    result = "OK: MASS_UNDO queued " + undo.UndoObjects.Count.ToString() + " own pieces";
                }
                else if (cmd.Length == 12 && cmd[0] == "MASS")
                {
                    // Both corners must lie within 55 m of the sender, every planned piece within
                    // 80 m, and the plan must hold at most 4096 pieces. The queue takes at most
                    // four batches and one per sender.
                    if (!p.TerrainAccess.ServerAllows(sender, "massbuild"))
                    { result = "DENIED: mass building permission required"; return; }
                    if (cmd[1].Length < 1 || cmd[1].Length > 90 || !int.TryParse(cmd[2], out int shape) ||
                        !int.TryParse(cmd[3], out int rows) || !ParseFloat(cmd[4], out float pitch) ||
                        !ParseFloat(cmd[5], out float yaw) || !ParsePoint(cmd, 6, out Vector3 a) ||
                        !ParsePoint(cmd, 9, out Vector3 bPoint) || Vector3.Distance(playerPosition, a) > 55f ||
                        Vector3.Distance(playerPosition, bPoint) > 55f)
                    { result = "DENIED: invalid mass plan location or parameters"; return; }
                    GameObject piecePrefab = ServerPrefab(cmd[1]);
                    System.Collections.Generic.List<MassBuildPlanner.ServerPlacement> positions =
                        MassBuildPlanner.CreateServerPlan(piecePrefab, a, bPoint, shape, rows, pitch, yaw);
                    if (positions == null || positions.Count > 4096)
                    { result = "DENIED: mass plan must be valid and <=4096 pieces per request"; return; }
                    foreach (MassBuildPlanner.ServerPlacement position in positions)
                    {
                        if (Vector3.Distance(playerPosition, position.Position) <= 80f) continue;
                        result = "DENIED: plan extends too far from guest"; return;
                    }
                    // The four-batch cap covers all senders together.
                    if (pendingWorldBatches.Count >= 4) { result = "DENIED: host build queue is full"; return; }
                    foreach (WorldBatch existing in pendingWorldBatches)
                        if (existing.Sender == sender) { result = "DENIED: wait for your previous construction"; return; }
                    {
                        WorldBatch batch = new WorldBatch { Sender = sender, World = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance"), Prefab = piecePrefab, Verb = "MASS" };
                        batch.Positions.AddRange(positions);
                        pendingWorldBatches.Add(batch);
                        result = "OK: MASS queued " + positions.Count.ToString() + " networked pieces";
                    }
                }
                else if (cmd.Length == 10 && cmd[0] == "TREES")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "trees"))
                    { result = "DENIED: tree planting permission required"; return; }
                    // The anchor must lie within 45 m of the sender. Rows and cols are limited to
                    // 1..10 and spacing to 2..20, the same limits the guest applies.
                    if (cmd[1].Length < 1 || cmd[1].Length > 90 || !int.TryParse(cmd[2], out int rows) || rows < 1 || rows > 10 ||
                        !int.TryParse(cmd[3], out int cols) || cols < 1 || cols > 10 || !ParseFloat(cmd[4], out float spacing) ||
                        spacing < 2f || spacing > 20f || !ParsePoint(cmd, 5, out Vector3 a) ||
                        !ParseFloat(cmd[8], out float fx) || !ParseFloat(cmd[9], out float fz) ||
                        Vector3.Distance(playerPosition, a) > 45f)
                    { result = "DENIED: invalid tree parameters"; return; }
                    Vector3 forward = new Vector3(fx, 0f, fz);
                    // The guest sends a normalized heading; a squared length of 0.8..1.2 allows
                    // for rounding, and (0.6, 0.8) gives 1.0 and passes.
                    if (forward.sqrMagnitude < .8f || forward.sqrMagnitude > 1.2f)
                    { result = "DENIED: tree heading must be normalized"; return; }
                    GameObject treePrefab = ServerPrefab(cmd[1]); Type viewType = GameBridge.Type("ZNetView");
                    if (!TreePlacer.IsTree(treePrefab) || viewType == null || treePrefab.GetComponent(viewType) == null)
                    { result = "DENIED: non-networked or unknown tree prefab"; return; }
                    if (pendingWorldBatches.Count >= 4) { result = "DENIED: host build queue is full"; return; }
                    foreach (WorldBatch existing in pendingWorldBatches)
                        if (existing.Sender == sender) { result = "DENIED: wait for your previous batch"; return; }
                    // side is perpendicular to the heading on the ground plane; the grid runs
                    // along side for columns and along forward for rows.
                    forward.Normalize(); Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
                    WorldBatch treeBatch = new WorldBatch { Sender = sender, World = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance"), Prefab = treePrefab, Verb = "TREES" };
                    for (int row = 0; row < rows; row++) for (int col = 0; col < cols; col++)
                    {
                        // The grid is centred on a: with cols = 2 and spacing 4, the column
                        // offsets are (0 − 0.5)·4 = −2 and (1 − 0.5)·4 = +2; with rows = 3, the
                        // row offsets are −4, 0 and +4.
                        Vector3 point = a + side * ((col - (cols - 1) * .5f) * spacing) + forward * ((row - (rows - 1) * .5f) * spacing);
                        // A point within 75 m that has ground is queued, and one within range
                        // without ground is silently left out. Any point beyond 75 m rejects the
                        // whole request.
                        if (Vector3.Distance(playerPosition, point) <= 75f && TerrainGround.Sample(point, out Vector3 placeAt))
                            treeBatch.Positions.Add(new MassBuildPlanner.ServerPlacement { Position = placeAt, Rotation = Quaternion.identity });
                        else if (Vector3.Distance(playerPosition, point) > 75f)
                        { result = "DENIED: tree grid too far from guest"; return; }
                    }
                    if (treeBatch.Positions.Count == 0) { result = "DENIED: no valid ground points"; return; }
                    pendingWorldBatches.Add(treeBatch);
                    result = "OK: TREES queued " + treeBatch.Positions.Count.ToString() + " networked trees";
                }
                else if (cmd.Length == 2 && cmd[0] == "KILL")
                {
                    // Centred on the sender's position, not on an aim point; the reply reports how
                    // many damage requests were issued.
                    if (!p.TerrainAccess.ServerAllows(sender, "combat"))
                    { result = "DENIED: host combat permission required"; return; }
                    if (!float.TryParse(cmd[1], NumberStyles.Float, Inv, out float radius) || radius < 5f || radius > 150f)
                    { result = "DENIED: invalid radius"; return; }
                    string error;
                    int requested = CombatTools.KillHostilesNear(playerPosition, radius, out error);
                    result = "OK: " + requested.ToString() + " hostile damage requests";
                }
                else if (cmd.Length == 5 && cmd[0] == "DELETE_TARGET")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "delete"))
                    { result = "DENIED: object deletion permission required"; return; }
                    // Cell 1 holds the encoded object id and cells 2..4 the target point; the
                    // deletion tool also receives the sender's position.
                    if (!ParsePoint(cmd, 2, out Vector3 target)) { result = "DENIED: invalid deletion coordinates"; return; }
                    string id = Decode(cmd[1]);
                    result = WorldDeletionTools.ServerDeleteTarget(playerPosition, target, id);
                }
                else if (cmd.Length == 2 && cmd[0] == "DELETE_DROPS")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "delete"))
                    { result = "DENIED: object deletion permission required"; return; }
                    // The radius range is checked in StartDropSweep, which also enforces one sweep
                    // per sender.
                    if (!ParseFloat(cmd[1], out float radius)) { result = "DENIED: invalid deletion radius"; return; }
                    result = StartDropSweep(sender, playerPosition, radius);
                }
                else if (cmd.Length == 11 && cmd[0] == "DELETE_AREA")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "delete"))
                    { result = "DENIED: object deletion permission required"; return; }
                    // Three corners in cells 1..9 and the height in cell 10; the deletion tool
                    // receives the sender's position as well.
                    if (!ParsePoint(cmd, 1, out Vector3 a) || !ParsePoint(cmd, 4, out Vector3 b) ||
                        !ParsePoint(cmd, 7, out Vector3 c) || !ParseFloat(cmd[10], out float height))
                    { result = "DENIED: invalid deletion region"; return; }
                    result = WorldDeletionTools.ServerDeleteArea(playerPosition, a, b, c, height);
                }
                else if (cmd.Length == 7 && (cmd[0] == "NPC_AI_TARGET" || cmd[0] == "NPC_AI_RADIUS"))
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "creatures"))
                    { result = "DENIED: creature behaviour permission required"; return; }
                    // The flags must be exactly "0" or "1". The target may be up to 85 m away for
                    // a single creature, but only 2 m for radius mode, which keeps a radius sweep
                    // centred on the sender.
                    if (!ParsePoint(cmd, 1, out Vector3 target) || !ParseFloat(cmd[4], out float radius) ||
                        radius < 0f || radius > 50f || (cmd[5] != "0" && cmd[5] != "1") ||
                        (cmd[6] != "0" && cmd[6] != "1") ||
                        Vector3.Distance(playerPosition, target) > (cmd[0] == "NPC_AI_TARGET" ? 85f : 2f))
                    { result = "DENIED: invalid NPC behaviour request"; return; }
                    // The return still passes through finally, which sends the "queued" reply.
                    result = StartGuestNpcBatch(sender, target, radius, cmd[5] == "1", cmd[6] == "1", cmd[0] == "NPC_AI_TARGET"); return;
                }
                else if ((cmd.Length == 8 || cmd.Length == 10) && (cmd[0] == "SPAWN" || cmd[0] == "ARENA"))
                {
                    // ARENA allows amount up to 20, level 5, scatter 40 and a 120 m distance;
                    // SPAWN allows 12, 3, 12 and 35 m.
                    bool arena = cmd[0] == "ARENA";
                    if (!p.TerrainAccess.ServerAllows(sender, arena ? "arena" : "creatures"))
                    { result = "DENIED: host permission required"; return; }
                    if (cmd[1].Length < 1 || cmd[1].Length > 90 || !int.TryParse(cmd[2], out int amount) ||
                        amount < 1 || amount > (arena ? 20 : 12) || !int.TryParse(cmd[3], out int level) ||
                        level < 1 || level > (arena ? 5 : 3) || !float.TryParse(cmd[4], NumberStyles.Float, Inv, out float scatter) ||
                        float.IsNaN(scatter) || scatter < 0f || scatter > (arena ? 40f : 12f) || !ParsePoint(cmd, 5, out Vector3 center))
                    { result = "DENIED: invalid NPC parameters"; return; }
                    if (Vector3.Distance(playerPosition, center) > (arena ? 120f : 35f))
                    { result = "DENIED: target too far from player"; return; }
                    Type character = GameBridge.Type("Character"), playerType = GameBridge.Type("Player");
                    object scene = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
                    GameObject prefab = GameBridge.Call(scene, "GetPrefab", cmd[1]) as GameObject;
                    // The prefab must carry the Character component and must not carry Player.
                    if (!prefab || character == null || prefab.GetComponent(character) == null ||
                        (playerType != null && prefab.GetComponent(playerType) != null))
                    { result = "DENIED: unknown or non-NPC prefab"; return; }
                    bool friendlyMode = false, aiEnabled = true;
                    // The behaviour flags are read only from a 10-cell SPAWN. An 8-cell SPAWN
                    // keeps friendly off and AI on, and ARENA ignores cells 8 and 9.
                    if (!arena && cmd.Length == 10)
                    {
                        if ((cmd[8] != "0" && cmd[8] != "1") || (cmd[9] != "0" && cmd[9] != "1"))
                        { result = "DENIED: invalid NPC behaviour flags"; return; }
                        friendlyMode = cmd[8] == "1"; aiEnabled = cmd[9] == "1";
                    }
                    System.Random random = new System.Random();
                    int created = 0;
                    for (int i = 0; i < amount; i++)
                    {
                        // Uses the same even disc sampling as SpawnArenaGroup, but places
                        // creatures 1.5 above the centre's height without sampling the ground.
                        double angle = random.NextDouble() * Math.PI * 2;
                        float distance = scatter * (float)Math.Sqrt(random.NextDouble());
                        Vector3 position = center + new Vector3((float)Math.Cos(angle) * distance, 1.5f,
                            (float)Math.Sin(angle) * distance);
                        GameObject npc = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                        if (!npc) continue;
                        if (level > 1) { try { GameBridge.Call(npc.GetComponent(character), "SetLevel", level); } catch { } }
                        // Only non-arena spawns get the behaviour change; a failed first attempt
                        // is queued for Tick to retry for up to three seconds.
                        if (!arena && !MobBehaviorTools.Apply(npc, friendlyMode, aiEnabled, "ForestMonsters"))
                            pendingNpcBehaviour.Add(new PendingNpcBehaviour { Target = npc, Friendly = friendlyMode, AI = aiEnabled,
                                Deadline = Time.unscaledTime + 3f, NextTry = Time.unscaledTime });
                        if (arena)
                        {
                            if (!arenaEntities.TryGetValue(sender, out List<GameObject> group))
                                arenaEntities[sender] = group = new List<GameObject>();
                            group.Add(npc);
                        }
                        created++;
                    }
                    // created can fall short of amount when Instantiate yields no object.
                    result = "OK: NPCs created " + created.ToString() + " / " + amount.ToString();
                }
                else if (cmd.Length == 12 && cmd[0] == "ARENA_BOTH")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "arena")) { result = "DENIED: arena permission required"; return; }
                    // Both prefab names must be 1..90 characters, with count 1..20, level 1..5, a
                    // finite scatter of 0..40, and both anchors within 120 m of the sender.
                    if (cmd[1].Length < 1 || cmd[1].Length > 90 || cmd[2].Length < 1 || cmd[2].Length > 90 ||
                        !int.TryParse(cmd[3], out int count) || count < 1 || count > 20 ||
                        !int.TryParse(cmd[4], out int level) || level < 1 || level > 5 ||
                        !float.TryParse(cmd[5], NumberStyles.Float, Inv, out float scatter) ||
                        float.IsNaN(scatter) || float.IsInfinity(scatter) || scatter < 0f || scatter > 40f ||
                        !ParsePoint(cmd, 6, out Vector3 a) || !ParsePoint(cmd, 9, out Vector3 b) ||
                        Vector3.Distance(playerPosition, a) > 120f || Vector3.Distance(playerPosition, b) > 120f)
                    { result = "DENIED: invalid arena positions or size"; return; }
                    Type character = GameBridge.Type("Character"), playerType = GameBridge.Type("Player");
                    object scene = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
                    GameObject prefabA = GameBridge.Call(scene, "GetPrefab", cmd[1]) as GameObject;
                    GameObject prefabB = GameBridge.Call(scene, "GetPrefab", cmd[2]) as GameObject;
                    if (character == null || !prefabA || !prefabB || prefabA.GetComponent(character) == null ||
                        prefabB.GetComponent(character) == null || (playerType != null &&
                        (prefabA.GetComponent(playerType) != null || prefabB.GetComponent(playerType) != null)))
                    { result = "DENIED: unknown or player prefab"; return; }
                    // Each side spawns count creatures at its own anchor, and both go into the
                    // sender's single arena group.
                    int okA = SpawnArenaGroup(sender, prefabA, a, count, level, scatter, character);
                    int okB = SpawnArenaGroup(sender, prefabB, b, count, level, scatter, character);
                    result = "OK: arena A=" + okA.ToString() + "/" + count.ToString() + ", B=" + okB.ToString() + "/" + count.ToString();
                }
                else if (cmd.Length == 1 && cmd[0] == "ARENA_CLEAR")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "arena"))
                    { result = "DENIED: arena permission"; return; }
                    int removed = 0;
                    // Clears only this sender's group. Creatures that TryDestroy cannot remove
                    // stay in the group and are reported as remaining.
                    if (arenaEntities.TryGetValue(sender, out List<GameObject> group))
                        for (int i = group.Count - 1; i >= 0; i--) {
                            if (!group[i]) { group.RemoveAt(i); continue; }
                            if (ArenaDestroy.TryDestroy(group[i])) { group.RemoveAt(i); removed++; }
                        }
                    // group is null when this sender never spawned arena creatures, so the
                    // remaining count is then zero.
                    int remaining = group == null ? 0 : group.Count;
                    result = "OK: arena creatures cleared " + removed.ToString() + "; remaining=" + remaining.ToString();
                }
                else if (cmd.Length == 4 && cmd[0] == "TAME")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "tame"))
                    { result = "DENIED: tame permission"; return; }
                    if (!ParsePoint(cmd, 1, out Vector3 target))
                    { result = "DENIED: bad target"; return; }
                    // TameNear receives the target and the sender's position and writes the
                    // message that follows the prefix.
                    string message; result = (AnimalTaming.TameNear(target, playerPosition, out message) ? "OK: " : "DENIED: ") + message;
                }
                else if (cmd.Length == 2 && cmd[0] == "CLOCK")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "clock"))
                    { result = "DENIED: clock permission"; return; }
                    // Only NaN and infinity are refused here; HostSetClock decides whether the
                    // hour is usable.
                    if (!float.TryParse(cmd[1], NumberStyles.Float, Inv, out float hour) || float.IsNaN(hour) || float.IsInfinity(hour))
                    { result = "DENIED: bad clock"; return; }
                    string message; result = (p.WorldManager.HostSetClock(hour, out message) ? "OK: " : "DENIED: ") + message;
                }
                else if (cmd.Length == 2 && cmd[0] == "WEATHER")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "weather"))
                    { result = "DENIED: weather permission"; return; }
                    // A malformed or over-long weather name decodes to empty text, which
                    // HostSetWeather then receives.
                    string message; result = (p.WorldManager.HostSetWeather(Decode(cmd[1]), out message) ? "OK: " : "DENIED: ") + message;
                }
                else if (cmd.Length == 2 && cmd[0] == "EVENT_START")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "events"))
                    { result = "DENIED: events permission"; return; }
                    // The event starts at the sender's position, not at an aim point.
                    string message; result = (p.WorldManager.HostStartEvent(Decode(cmd[1]), playerPosition, out message) ? "OK: " : "DENIED: ") + message;
                }
                else if (cmd.Length == 1 && cmd[0] == "EVENT_STOP")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "events"))
                    { result = "DENIED: events permission"; return; }
                    string message; result = (p.WorldManager.HostStopEvent(out message) ? "OK: " : "DENIED: ") + message;
                }
                else if (cmd.Length == 2 && cmd[0] == "FORCE")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "forceTeleport"))
                    { result = "DENIED: force teleport permission"; return; }
                    string name = Decode(cmd[1]); string message;
                    // The final true argument is passed through to TryForceSummonToPosition
                    // unchanged.
                    result = (p.TeleportAccess.TryForceSummonToPosition(name, playerPosition + new Vector3(2, 2, 0), Quaternion.identity, out message, true) ? "OK: " : "DENIED: ") + message;
                }
                else if (cmd.Length == 3 && cmd[0] == "ADMIN")
                {
                    if (!p.TerrainAccess.ServerAllows(sender, "admin"))
                    { result = "DENIED: admin permission"; return; }
                    // The player name is decoded once and handed to the AdminTools call matching
                    // the verb.
                    string name = Decode(cmd[2]); string message = ""; bool ok = false;
                    if (cmd[1] == "KICK") ok = AdminTools.Kick(name, out message);
                    else if (cmd[1] == "BAN") ok = AdminTools.Ban(name, out message);
                    else if (cmd[1] == "UNBAN") ok = AdminTools.Unban(name, out message);
                    result = (ok ? "OK: " : "DENIED: ") + message;
                }
                else result = "DENIED: unsupported action";
            }
            catch (Exception e) { result = "DENIED: " + e.GetType().Name; p.LogInternalWarning("Host action: " + e); }
            finally { TerrainPermissions.Send(requestRpc, sender, ReplyRpc, result); }
        }

        /// <summary>
        /// Guest-side handler. It accepts only messages from the server peer of the registered
        /// routed object, only while this peer is not the world owner, and only up to 200
        /// characters. Prefixes are checked in order and the first match wins; any other "OK:" text
        /// is reported and everything else is shown as a warning.
        /// </summary>
        void OnResult(long sender, string message)
        {
            Plugin p = Plugin.Instance;
            object activeRpc = TerrainPermissions.CurrentRouted();
            if (p == null || GameBridge.IsWorldOwner() || activeRpc != registered || sender != TerrainPermissions.ServerPeer(activeRpc))
                return;
            if (string.IsNullOrEmpty(message) || message.Length > 200) return;
            // Arena series results also go to the plugin, and the message still falls through to
            // the checks below.
            if (message.Contains("ARENA_SERIES")) p.OnServerArenaSeriesResult(message);
            if (message.StartsWith("OK: World time set to ", StringComparison.Ordinal))
            {
                if (float.TryParse(message.Substring("OK: World time set to ".Length).Trim(),
                    NumberStyles.Float, Inv, out float clock))
                {
                    // Wraps into 0..24 h and rounds to minutes: 25.5 gives 90 minutes, shown as
                    // "01:30", and 23.999 rounds to 1440, which % 1440 turns into "00:00".
                    int minutes = Mathf.RoundToInt(Mathf.Repeat(clock, 24f) * 60f) % 1440;
                    p.ShowInfo(p.T("Установлено время ", "Time set to ") + (minutes / 60).ToString("00", Inv) + ":" + (minutes % 60).ToString("00", Inv));
                }
                else p.Report(message);
            }
            else if (message.StartsWith("OK: Weather:", StringComparison.Ordinal))
            {
                string w = message.Substring("OK: Weather:".Length).Trim();
                p.ShowInfo(w == "normal" ? p.T("Обычная погода восстановлена.", "Normal weather restored.") :
                    p.T("Погода установлена: ", "Weather set: ") + w);
            }
            else if (message.StartsWith("OK: NPC behaviour queued ", StringComparison.Ordinal))
                p.ShowInfo(p.T("Хост обрабатывает поведение существ...", "Host is updating creature behaviour..."));
            else if (message.StartsWith("OK: DROP_SWEEP_QUEUED ", StringComparison.Ordinal))
                p.ShowInfo(p.T("Очистка предметов передана хосту. Проверяется владение объектами.", "Ground-drop cleanup queued on host; checking object ownership."));
            else if (message.Contains("DROP_SWEEP_DONE "))
            {
                // The counts start right after the marker, whichever prefix (OK or DENIED) came
                // before it.
                int at = message.IndexOf("DROP_SWEEP_DONE ", StringComparison.Ordinal) + "DROP_SWEEP_DONE ".Length;
                // "DROP_SWEEP_DONE 5 skipped=2" splits into "5" and "2"; any other shape falls
                // back to a raw warning.
                var parts = message.Substring(at).Split(new[] { " skipped=" }, StringSplitOptions.None);
                if (parts.Length == 2 && int.TryParse(parts[0], out int removed) && int.TryParse(parts[1], out int skipped))
                {
                    string text = p.T("Удалено предметов: ", "Ground items removed: ") + removed.ToString() + p.T("; пропущено: ", "; skipped: ") + skipped.ToString();
                    // No removed items means the counts are shown as a warning instead of an info
                    // notice.
                    if (removed > 0) p.ShowInfo(text); else p.Warn(text);
                }
                else p.Warn(message);
            }
            else if (message.StartsWith("OK:", StringComparison.Ordinal)) p.Report(message);
            else p.Warn(message);
        }

    }
}
