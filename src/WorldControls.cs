/*
 * Drives an in-game IMGUI panel and host-side entry points for time of day, weather overrides and
 * random events. It reaches the game's EnvMan, ZNet, ZRoutedRpc and RandEventSystem singletons
 * only through GameBridge reflection. Draw renders the panel, rescans the weather and event lists
 * at most every 5 s, and sends each button to a local action when this client owns the world, or
 * to a HostActions request when TerrainAccess allows it. Weather sync uses a named routed RPC:
 * OnHostWeather must be registered on the current ZRoutedRpc before BroadcastWeather sends, and
 * receivers accept only the server peer. The Host* methods repeat the UI actions, returning a
 * result string instead of showing messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class WorldControls
    {
        /// <summary>
        /// Selected hour in 0..24, driven by the slider and preset buttons; it is only applied when
        /// a local-preview or world-clock button is pressed.
        /// </summary>
        private float timeOfDay = 12f;
        /// <summary>
        /// Empty string means no weather override; otherwise it must be one of knownWeather, and
        /// RefreshWeather clears it when the name disappears from the game's list.
        /// </summary>
        private string chosenWeather = "";
        /// <summary>
        /// Distinct environment names read from EnvMan, sorted case-insensitively; SetWeather and
        /// OnHostWeather reject names not in this array.
        /// </summary>
        private string[] knownWeather = new string[0];
        private bool useLocalTime;
        private float nextWeatherScan;
        private string[] eventNames = new string[0];
        /// <summary>
        /// Maps each event name to the game's own event object, so SetRandomEvent can be called
        /// with the live instance rather than a rebuilt one. Rebuilt on every RefreshEvents scan.
        /// </summary>
        private readonly Dictionary<string, object> eventEntries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private string chosenEvent = "";
        private int weatherPage;
        private int eventPage;
        private float nextEventScan;
        /// <summary>
        /// End of the 10 s window in which a second click on the start-event button confirms it; 0
        /// means no confirmation is pending.
        /// </summary>
        private float eventConfirmUntil;
        /// <summary>
        /// Russian display names used only when the game's localization returns nothing useful for
        /// a weather id.
        /// </summary>
        private static readonly Dictionary<string, string> WeatherRu = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { {"Clear","Ясно"},{"Caves","Пещеры"},{"Crypt","Склеп"},{"CryptHildir","Склеп Хильдир"},
          {"CavesHildir","Пещеры Хильдир"},{"DeepForest Mist","Туман Чёрного леса"},
          {"Ashlands_ashrain","Пепельный дождь"},{"Ashlands_ashrain_clear","Пепельный дождь (ясно)"},
          {"Ashlands_CinderRain","Дождь углей"},{"Ashlands_meteorshower","Метеоритный дождь"},
          {"Ashlands_misty","Туман Пепельных земель"},{"Ashlands_SeaStorm","Морской шторм Пепельных земель"},
          {"Ashlands_storm","Буря Пепельных земель"},{"DN_Bossroom","Зал босса Глубокого севера"} };
        /// <summary>
        /// Russian event names; for Russian output these take priority over the game's localization
        /// token.
        /// </summary>
        private static readonly Dictionary<string, string> EventNamesRu = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { {"army_eikthyr","Войско Эйктюра"},{"army_theelder","Войско Древнего"},{"army_bonemass","Войско Массы костей"},
          {"army_moder","Войско Матери драконов"},{"army_goblin","Войско фулингов"},{"army_seekers","Нашествие искателей"},
          {"army_gjall","Нашествие гьяллов"},{"army_charred","Войско обугленных"},{"wolves","Охота волков"},
          {"skeletons","Нашествие скелетов"},{"blobs","Нашествие слизней"},{"bats","Нашествие летучих мышей"},
          {"foresttrolls","Нападение троллей"},{"surtlings","Нашествие суртлингов"},
          {"hildirboss1","Нападение прислужников Хильдир (1)"},{"hildirboss2","Нападение прислужников Хильдир (2)"},
          {"hildirboss3","Нападение прислужников Хильдир (3)"} };
        /// <summary>
        /// Routed RPC name; the sender and every receiving client must register and invoke this
        /// same string.
        /// </summary>
        private const string WeatherRpc = "EvroNex_WorldWeather_v1";
        /// <summary>
        /// The ZRoutedRpc instance OnHostWeather was registered on. Compared by reference, so a new
        /// instance, for example after rejoining, triggers a fresh registration.
        /// </summary>
        private object registeredRpc;
        private float registerAt;

        /// <summary>
        /// Tries the "instance" member first and falls back to "m_instance"; null when neither
        /// yields an object, which callers treat as not being in a world.
        /// </summary>
        private object Env { get { return GameBridge.Get(GameBridge.Type("EnvMan"), "instance") ?? GameBridge.Get(GameBridge.Type("EnvMan"), "m_instance"); } }
        private static string FormatTime(float hour)
        {
            // Wraps the hour into 0..24, converts to whole minutes and folds 1440 back to 0.
            // Example: 23.999 h gives 1439.94, which rounds to 1440 and becomes 0, so "00:00"; -1
            // h wraps to 23 and gives "23:00".
            int total = Mathf.RoundToInt(Mathf.Repeat(hour, 24f) * 60f) % (24 * 60);
            return (total / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private static string AsText(object value)
        {
            // Null becomes an empty string so callers can test Length without a null check.
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void RefreshWeather(object env)
        {
            // The first call always scans because nextWeatherScan starts at 0. After that, the
            // environment list is read at most every 5 s.
            if (Time.unscaledTime < nextWeatherScan) return;
            // Reschedules before scanning, so a scan that throws still waits 5 s before the next
            // try.
            nextWeatherScan = Time.unscaledTime + 5f;
            List<string> found = new List<string>();
            IEnumerable list = GameBridge.Get(env, "m_environments") as IEnumerable;
            if (list != null)
                foreach (object entry in list)
                {
                    string name = AsText(GameBridge.Get(entry, "m_name"));
                    // Skips empty names and keeps only the first of any duplicate name.
                    if (!string.IsNullOrEmpty(name) && !found.Contains(name)) found.Add(name);
                }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            knownWeather = found.ToArray();
            // Drops a selection that no longer exists so later broadcasts never send a stale name.
            if (!string.IsNullOrEmpty(chosenWeather) && Array.IndexOf(knownWeather, chosenWeather) < 0) chosenWeather = "";
        }
        private static string WeatherLabel(string id, bool russian)
        {
            // A token equal to the id means no translation was found, so the Russian table and
            // then PrefabLocalization.IdName are tried next.
            string token = PrefabLocalization.Token(id, russian);
            if (!string.IsNullOrEmpty(token) && token != id) return token;
            string fallback;
            if (russian && WeatherRu.TryGetValue(id, out fallback)) return fallback;
            return PrefabLocalization.IdName(id);
        }
        private static string EventLabel(string id, bool russian)
        {
            // Blank ids show "?" instead of an empty button label.
            if (string.IsNullOrWhiteSpace(id)) return "?";
            string direct;
            if (russian && EventNamesRu.TryGetValue(id, out direct)) return direct;
            string token = PrefabLocalization.Token(id, russian);
            return !string.IsNullOrEmpty(token) && token != id ? token : PrefabLocalization.IdName(id);
        }
        private void SetLocalTime(Plugin plugin, bool enabled)
        {
            object env = Env;
            if (env == null) { plugin.Report(plugin.T("Сначала войди в мир.", "Enter world first.")); return; }
            try
            {
                // Writes the time as a 0..1 day fraction before the flag is turned on, so the
                // override starts with the chosen hour. Example: 18 h gives 0.75. Unlike the
                // world-clock path, this value is not passed through RawFraction. Disabling only
                // clears the flag.
                if (enabled && !GameBridge.Set(env, "m_debugTime", Mathf.Repeat(timeOfDay, 24f) / 24f)) throw new MissingFieldException("EnvMan.m_debugTime");
                if (!GameBridge.Set(env, "m_debugTimeOfDay", enabled)) throw new MissingFieldException("EnvMan.m_debugTimeOfDay");
                // Stored only after both writes succeed; a failed write throws and leaves the
                // previous state.
                useLocalTime = enabled;
                plugin.ShowInfo(enabled ? plugin.T("Установлено время ", "Time set to ") + FormatTime(timeOfDay) + plugin.T(" (локально)", " (local preview)") : plugin.T("Отображение времени снова обычное.", "Normal time resumed."));
            }
            catch (Exception e) { plugin.Report("World time: " + e.Message); }
        }

        private object Routed()
        {
            // Same instance/m_instance fallback as Env, for the routed RPC singleton.
            Type type = GameBridge.Type("ZRoutedRpc");
            return GameBridge.Get(type, "instance") ?? GameBridge.Get(type, "m_instance");
        }

        internal void TickRegistration()
        {
            // Throttled to once per 5 s because it is called from BroadcastWeather and scans
            // methods by reflection.
            if (Time.unscaledTime < registerAt) return;
            registerAt = Time.unscaledTime + 5f;
            object routed = Routed();
            // Nothing to do before the routed RPC exists or when the handler is already registered
            // on this exact instance.
            if (routed == null || registeredRpc == routed) return;
            try
            {
                // The handler's delegate type is what the Register overload's second parameter
                // must accept.
                Action<long, string> handler = OnHostWeather;
                foreach (MethodInfo candidate in routed.GetType().GetMethods(GameBridge.Flags))
                {
                    if (candidate.Name != "Register") continue;
                    MethodInfo method = candidate;
                    if (candidate.IsGenericMethodDefinition)
                    {
                        // Only a generic Register with exactly one type argument is closed over
                        // string, matching the single string payload this RPC carries.
                        if (candidate.GetGenericArguments().Length != 1) continue;
                        method = candidate.MakeGenericMethod(typeof(string));
                    }
                    ParameterInfo[] p = method.GetParameters();
                    // Accepts the overload taking (name, delegate) whose delegate parameter can
                    // hold Action<long, string>; the first match wins and the loop stops.
                    if (p.Length == 2 && p[0].ParameterType == typeof(string) && p[1].ParameterType.IsInstanceOfType(handler))
                    {
                        method.Invoke(routed, new object[] { WeatherRpc, handler });
                        registeredRpc = routed;
                        break;
                    }
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Report("Weather RPC register: " + e.Message); }
        }

        private void OnHostWeather(long sender, string weather)
        {
            try
            {
                // The world owner is the sender, so it ignores its own broadcast.
                if (GameBridge.IsWorldOwner()) return;
                // The game keeps the server peer id on ZRoutedRpc, as TerrainPermissions.ServerPeer reads it.
                object server = GameBridge.Call(TerrainPermissions.CurrentRouted(), "GetServerPeerID");
                // Messages from any peer other than the server are dropped, so only the host can
                // change weather here.
                if (server == null || Convert.ToInt64(server, CultureInfo.InvariantCulture) != sender) return;
                // Rejects null and names over 100 characters before any lookup.
                if (weather == null || weather.Length > 100) return;
                object env = Env;
                if (env == null) return;
                // An empty name means reset to normal weather and skips the known-name check.
                if (weather.Length > 0)
                {
                    // Refresh is throttled, so a name added in the last 5 s may still be rejected.
                    RefreshWeather(env);
                    if (Array.IndexOf(knownWeather, weather) < 0) return;
                }
                // chosenWeather follows only a successful write, keeping the UI selection in step
                // with the game.
                if (GameBridge.Set(env, "m_debugEnv", weather)) chosenWeather = weather;
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Report("Weather sync: " + e.Message); }
        }

        private bool BroadcastWeather(string weather)
        {
            // Gives registration a chance first; if its 5 s throttle is still running, the check
            // below makes this send return false.
            TickRegistration();
            object routed = Routed();
            // Sends only when our handler is registered on the current instance, so the message
            // name is known on this side too.
            if (routed == null || routed != registeredRpc) return false;
            object everybody = GameBridge.Get(GameBridge.Type("ZRoutedRpc"), "Everybody");
            // Target is the game's Everybody peer id when readable, otherwise 0.
            long target = Convert.ToInt64(everybody ?? 0L, CultureInfo.InvariantCulture);
            foreach (MethodInfo method in routed.GetType().GetMethods(GameBridge.Flags))
            {
                if (method.Name != "InvokeRoutedRPC") continue;
                ParameterInfo[] p = method.GetParameters();
                // Picks the (long target, string name, object[] args) overload so the weather
                // string travels as a single argument.
                if (p.Length == 3 && p[0].ParameterType == typeof(long) && p[1].ParameterType == typeof(string) && p[2].ParameterType == typeof(object[]))
                {
                    method.Invoke(routed, new object[] { target, WeatherRpc, new object[] { weather } });
                    // True means the invoke call returned, not that any client applied the
                    // weather.
                    return true;
                }
            }
            return false;
        }

        private void ApplyHostWeather(Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner()) { plugin.Report(plugin.T("Только хост мира может синхронизировать погоду.", "Only world host can sync weather.")); return; }
            try
            {
                // SetWeather reports its own errors and does not throw, so the broadcast below
                // runs whatever the local result.
                SetWeather(plugin, chosenWeather);
                bool sent = BroadcastWeather(chosenWeather);
                // The message wording depends only on whether the RPC send went out.
                plugin.ShowInfo(sent ? plugin.T("Погода отправлена игрокам с Hackheim. Без мода у них она не изменится.", "Weather sent to Hackheim peers; vanilla clients cannot receive it.") : plugin.T("Локально применено, но RPC недоступен. Для общей погоды нужен мод у всех игроков.", "Applied locally, but routed RPC unavailable. All clients need the mod."));
            }
            catch (Exception e) { plugin.Report("Host weather: " + e.Message); }
        }
        private void SetWeather(Plugin plugin, string name)
        {
            object env = Env;
            if (env == null) { plugin.Report(plugin.T("Сначала войди в мир.", "Enter world first.")); return; }
            try
            {
                // Non-empty names must be in the last scanned knownWeather list; an empty name
                // clears the override.
                if (name.Length > 0 && Array.IndexOf(knownWeather, name) < 0) throw new InvalidOperationException("Unknown environment: " + name);
                if (!GameBridge.Set(env, "m_debugEnv", name)) throw new MissingFieldException("EnvMan.m_debugEnv");
                // Updated only after the field write succeeds, so the selection matches what the
                // game holds.
                chosenWeather = name;
                plugin.ShowInfo(name.Length == 0 ? plugin.T("Обычная погода восстановлена.", "Normal weather restored.") : plugin.T("Погода установлена: ", "Weather set: ") + WeatherLabel(name, plugin.RU));
            }
            catch (Exception e) { plugin.Report("World weather: " + e.Message); }
        }

        // Piecewise mapping: raw 0.15 => 0.25, raw 0.85 => 0.75.
        // Invert the displayed 0..1 value to the raw day fraction.
        private static double RawFraction(float shown)
        {
            // Inverse of the stated mapping, linear on each of three pieces and continuous at 0.25
            // and 0.75. Examples: shown 0.5 (12:00) gives 0.15 + 0.25/0.5*0.7 = 0.5; shown 0.25
            // (06:00) gives 0.15; shown 0.1 gives 0.06; shown 0.875 (21:00) gives 0.85 +
            // 0.125/0.25*0.15 = 0.925.
            if (shown >= 0.25f && shown <= 0.75f) return 0.15 + ((shown - 0.25) / 0.5 * 0.7);
            return shown < 0.25f ? (shown / 0.25 * 0.15) : (0.85 + ((shown - 0.75) / 0.25 * 0.15));
        }
        private void ApplyHostTime(Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner()) { plugin.Report(plugin.T("Мировое время доступно только хосту.", "Only the host can change world time.")); return; }
            try
            {
                object env = Env;
                // Reads only m_instance for ZNet here; HostSetClock also tries "instance".
                object znet = GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
                if (env == null || znet == null) throw new InvalidOperationException("World not loaded");
                // Day length, current network time and day index are all read before the check so
                // every input comes from one moment.
                double dayLength = Convert.ToDouble(GameBridge.Get(env, "m_dayLengthSec"), CultureInfo.InvariantCulture);
                double now = Convert.ToDouble(GameBridge.Call(znet, "GetTimeSeconds"), CultureInfo.InvariantCulture);
                int today = Convert.ToInt32(GameBridge.Call(env, "GetDay", now), CultureInfo.InvariantCulture);
                if (dayLength <= 0) throw new InvalidOperationException("Invalid in-game day length");
                // Start of today plus the raw fraction of a day. Example: day length 1800 s, day
                // 10, 06:00 gives raw 0.15, so 18000 + 270 = 18270 s.
                double finalSeconds = today * dayLength + RawFraction(Mathf.Repeat(timeOfDay, 24f) / 24f) * dayLength;
                // If that moment has already passed, the same hour tomorrow is used, so the world
                // clock only moves forward: with now = 18900 the example becomes 20070 s.
                if (finalSeconds <= now) finalSeconds += dayLength;
                GameBridge.Call(znet, "SetNetTime", finalSeconds);
                plugin.ShowInfo(plugin.T("Установлено время ", "Time set to ") + FormatTime(timeOfDay));
            }
            catch (Exception e) { plugin.Report("Host world clock: " + e.Message); }
        }
        private object EventSystem
        {
            get
            {
                // Same instance/m_instance fallback as Env, for the random event system.
                return GameBridge.Get(GameBridge.Type("RandEventSystem"), "instance") ??
                       GameBridge.Get(GameBridge.Type("RandEventSystem"), "m_instance");
            }
        }
        private void RefreshEvents()
        {
            if (Time.unscaledTime < nextEventScan) return;
            // Rescheduled before scanning, like RefreshWeather, so a failing scan is not retried
            // every frame.
            nextEventScan = Time.unscaledTime + 5f;
            List<string> found = new List<string>();
            // Cleared on each scan so entries from an earlier world or event list do not survive.
            eventEntries.Clear();
            IEnumerable events = GameBridge.Get(EventSystem, "m_events") as IEnumerable;
            if (events != null)
                foreach (object entry in events)
                {
                    string name = AsText(GameBridge.Get(entry, "m_name"));
                    // The first entry with a given name wins; later duplicates are ignored.
                    if (name.Length == 0 || found.Contains(name)) continue;
                    found.Add(name);
                    eventEntries[name] = entry;
                }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            eventNames = found.ToArray();
            // Clears a selection that no longer matches any scanned event.
            if (chosenEvent.Length > 0 && Array.IndexOf(eventNames, chosenEvent) < 0) chosenEvent = "";
        }
        private void StartSelectedEvent(Plugin plugin)
        {
            // Needs both world ownership and a local player, since the event is placed at that
            // player's position.
            if (!GameBridge.IsWorldOwner() || GameBridge.Player() == null)
            { plugin.Report(plugin.T("Запуск события разрешён только хосту.", "Events may be started by host only.")); return; }
            // The selection must still be in the current scan; RefreshEvents may have removed it
            // since it was chosen.
            if (string.IsNullOrEmpty(chosenEvent) || Array.IndexOf(eventNames, chosenEvent) < 0)
            { plugin.Report(plugin.T("Сначала выбери событие.", "Choose an event.")); return; }
            object system = EventSystem;
            object player = GameBridge.Player();
            if (system == null || player == null) { plugin.Report("RandEventSystem unavailable"); return; }
            try
            {
                Component component = player as Component;
                // The player object is used only for its transform position.
                if (component == null) throw new InvalidOperationException("Player transform unavailable");
                Vector3 position = component.transform.position;
                object randomEvent;
                if (!eventEntries.TryGetValue(chosenEvent, out randomEvent) || randomEvent == null)
                    throw new InvalidOperationException("Event registry entry missing");
                MethodInfo method = null;
                foreach (MethodInfo candidate in system.GetType().GetMethods(GameBridge.Flags))
                {
                    if (candidate.Name != "SetRandomEvent") continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    // The first parameter must accept the stored event object and the second must
                    // be a Vector3, matching SetRandomEvent(RandomEvent, Vector3).
                    if (parameters.Length == 2 && parameters[0].ParameterType.IsInstanceOfType(randomEvent) && parameters[1].ParameterType == typeof(Vector3))
                    { method = candidate; break; }
                }
                if (method == null) throw new MissingMethodException("RandEventSystem.SetRandomEvent(RandomEvent, Vector3)");
                method.Invoke(system, new object[] { randomEvent, position });
                // Reports that the call was made; whether the game actually starts the event is up
                // to SetRandomEvent.
                plugin.Report(plugin.T("Команда начала события отправлена: ", "Event start requested: ") + chosenEvent);
            }
            catch (Exception e) { plugin.Report("Event API: " + e.GetType().Name + " " + e.Message); }
        }
        private void StopEvent(Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner()) { plugin.Report("Host only"); return; }
            object system = EventSystem;
            try
            {
                if (system == null) throw new InvalidOperationException("RandEventSystem unavailable");
                // Looks up the parameterless ResetRandomEvent overload only.
                MethodInfo reset = system.GetType().GetMethod("ResetRandomEvent", GameBridge.Flags, null, Type.EmptyTypes, null);
                if (reset == null) throw new MissingMethodException("RandEventSystem.ResetRandomEvent()");
                // Instance method with no arguments, so null is passed for the argument array.
                reset.Invoke(system, null);
                plugin.Report(plugin.T("Запрошено завершение события.", "Event reset requested."));
            }
            catch (Exception e) { plugin.Report("Event reset: " + e.GetType().Name + " " + e.Message); }
        }
        internal bool HostSetClock(float hour, out string result)
        {
            // Preset so every early return leaves a rejection message.
            result = "World clock rejected";
            // Only the owner may set the clock, and the hour must lie in [0, 24).
            if (!GameBridge.IsWorldOwner() || hour < 0f || hour >= 24f) return false;
            try
            {
                object env = Env;
                // Tries m_instance first, then instance.
                object znet = GameBridge.Get(GameBridge.Type("ZNet"), "m_instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "instance");
                if (env == null || znet == null) return false;
                double dayLength = Convert.ToDouble(GameBridge.Get(env, "m_dayLengthSec"), CultureInfo.InvariantCulture);
                double now = Convert.ToDouble(GameBridge.Call(znet, "GetTimeSeconds"), CultureInfo.InvariantCulture);
                int today = Convert.ToInt32(GameBridge.Call(env, "GetDay", now), CultureInfo.InvariantCulture);
                if (dayLength <= 0) return false;
                // Same arithmetic as ApplyHostTime, but the caller's hour is used directly instead
                // of the slider value.
                double finalSeconds = today * dayLength + RawFraction(hour / 24f) * dayLength;
                // Rolls over to tomorrow when the target is not in the future, so the clock never
                // moves backward.
                if (finalSeconds <= now) finalSeconds += dayLength;
                GameBridge.Call(znet, "SetNetTime", finalSeconds);
                // Hour shown with one decimal, for example 6.5 becomes "6.5".
                result = "World time set to " + hour.ToString("0.0", CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) { result = "Clock error: " + e.GetType().Name; return false; }
        }
        internal bool HostSetWeather(string weather, out string result)
        {
            result = "Weather rejected";
            // Null and names over 100 characters are rejected; an empty string is allowed and
            // means normal weather.
            if (!GameBridge.IsWorldOwner() || weather == null || weather.Length > 100) return false;
            try
            {
                object env = Env;
                if (env == null) return false;
                // Ensures knownWeather exists even if the panel has never been drawn, subject to
                // the 5 s throttle.
                RefreshWeather(env);
                if (weather.Length > 0 && Array.IndexOf(knownWeather, weather) < 0) return false;
                if (!GameBridge.Set(env, "m_debugEnv", weather)) return false;
                chosenWeather = weather;
                // The broadcast result is not checked; success here reflects only the local write.
                BroadcastWeather(weather);
                result = "Weather: " + (weather.Length == 0 ? "normal" : weather);
                return true;
            }
            catch (Exception e) { result = "Weather error: " + e.GetType().Name; return false; }
        }
        internal bool HostStartEvent(string name, Vector3 requesterPosition, out string result)
        {
            result = "Event rejected";
            // Empty names and names over 100 characters are rejected before any scan.
            if (!GameBridge.IsWorldOwner() || string.IsNullOrEmpty(name) || name.Length > 100) return false;
            try
            {
                // Scans so the lookup works even if the panel has never been drawn; the lookup is
                // case-insensitive through eventEntries' comparer.
                RefreshEvents();
                object randomEvent;
                if (!eventEntries.TryGetValue(name, out randomEvent) || randomEvent == null) return false;
                object system = EventSystem;
                if (system == null) return false;
                foreach (MethodInfo method in system.GetType().GetMethods(GameBridge.Flags))
                {
                    if (method.Name != "SetRandomEvent") continue;
                    ParameterInfo[] p = method.GetParameters();
                    // Uses the position passed in by the caller instead of the host player's
                    // position; the first matching overload is invoked.
                    if (p.Length == 2 && p[0].ParameterType.IsInstanceOfType(randomEvent) && p[1].ParameterType == typeof(Vector3))
                    { method.Invoke(system, new object[] { randomEvent, requesterPosition }); result = "Event started: " + name; return true; }
                }
            }
            catch (Exception e) { result = "Event error: " + e.GetType().Name; }
            // Reached when no overload matched or an exception occurred; result then holds the
            // rejection or error text.
            return false;
        }
        internal bool HostStopEvent(out string result)
        {
            result = "Event stop rejected";
            if (!GameBridge.IsWorldOwner()) return false;
            try
            {
                object system = EventSystem;
                if (system == null) return false;
                // Same parameterless lookup as StopEvent.
                MethodInfo reset = system.GetType().GetMethod("ResetRandomEvent", GameBridge.Flags, null, Type.EmptyTypes, null);
                if (reset == null) return false;
                reset.Invoke(system, null);
                result = "Event stopped";
                return true;
            }
            catch (Exception e) { result = "Stop event error: " + e.GetType().Name; }
            return false;
        }
        public void Draw(Plugin plugin)
        {
            // Uses GUILayout, so it must run inside an IMGUI event, and the Begin/End pairs below
            // must stay balanced on every path.
            GUILayout.Label(plugin.T("МИР — ВРЕМЯ СУТОК И ПОГОДА", "WORLD — TIME AND WEATHER"));
            GUILayout.Label(plugin.T("Локальные изменения видит только твой клиент. Игровые часы меняет только хост.", "Local overrides only affect your client. World clock requires host access."));
            object env = Env;
            // Without EnvMan no later section is drawn.
            if (env == null) { GUILayout.Label(plugin.T("Войди в мир для управления.", "Enter world to manage.")); return; }
            try
            {
                // Any failure reading day, time or environment replaces only the status line; the
                // rest of the panel still draws.
                object fraction = GameBridge.Call(env, "GetDayFraction");
                object day = GameBridge.Call(env, "GetDay");
                // The day fraction is scaled to hours for FormatTime; it is not inverted through
                // RawFraction.
                float hours = Convert.ToSingle(fraction, CultureInfo.InvariantCulture) * 24f;
                object current = GameBridge.Call(env, "GetCurrentEnvironment");
                string currentName = AsText(GameBridge.Get(current, "m_name"));
                GUILayout.Label(plugin.T("Сейчас: день ", "Currently: day ") + (day?.ToString()) + ", " + FormatTime(hours) + " / " + WeatherLabel(currentName, plugin.RU));
            }
            catch { GUILayout.Label(plugin.T("Статус игрового времени недоступен.", "Time status unavailable.")); }
            GUILayout.Space(8f);
            GUILayout.Label(plugin.T("ВРЕМЯ СУТОК", "TIME OF DAY"));
            GUILayout.BeginHorizontal();
            GUILayout.Label(timeOfDay.ToString("00.0", CultureInfo.InvariantCulture) + plugin.T(" ч", " h"), GUILayout.Width(70f));
            // Capped at 23.99 so the slider never produces 24.0, which HostSetClock would reject.
            timeOfDay = GUILayout.HorizontalSlider(timeOfDay, 0f, 23.99f, GUILayout.MinWidth(140f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The presets only move the slider value; one of the apply buttons below must still be
            // pressed.
            if (GUILayout.Button(plugin.T("Рассвет", "Dawn"))) timeOfDay = 6f;
            if (GUILayout.Button(plugin.T("Полдень", "Noon"))) timeOfDay = 12f;
            if (GUILayout.Button(plugin.T("Закат", "Dusk"))) timeOfDay = 18f;
            if (GUILayout.Button(plugin.T("Полночь", "Midnight"))) timeOfDay = 0f;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Установить локально", "Local preview"))) SetLocalTime(plugin, true);
            if (GUILayout.Button(plugin.T("Вернуть обычный ход", "Reset local time"))) SetLocalTime(plugin, false);
            GUILayout.EndHorizontal();
            // Owner applies directly; a permitted non-owner sends the hour to the host through
            // HostActions; otherwise permission is requested and a warning shown.
            if (GUILayout.Button(plugin.T("Изменить время игрового мира (только хост)", "Change world clock (host only)")))
            {
                if (GameBridge.IsWorldOwner()) ApplyHostTime(plugin);
                else if (plugin.TerrainAccess.Allowed("clock")) plugin.HostActions.RequestClock(timeOfDay);
                else { plugin.TerrainAccess.Request("clock"); plugin.Warn(plugin.T("Нужно разрешение на изменение времени.", "World clock permission required.")); }
            }
            GUILayout.Space(10f);
            GUILayout.Label(plugin.T("ПОГОДА / СИНХРОНИЗАЦИЯ ДЛЯ ХОСТА", "WEATHER / HOST SYNCHRONIZATION"));
            // Throttled inside, so calling it on every GUI pass is cheap.
            RefreshWeather(env);
            if (knownWeather.Length == 0)
                GUILayout.Label(plugin.T("Игра пока не предоставила список погоды.", "Game weather list not available yet."));
            else
            {
                const int perPage = 18;
                // 18 buttons per page. Example: 40 names give 3 pages.
                int pages = Mathf.CeilToInt(knownWeather.Length / (float)perPage);
                // Clamped every pass because the list can shrink on a rescan while a later page is
                // open.
                weatherPage = Mathf.Clamp(weatherPage, 0, Mathf.Max(0, pages - 1));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("<", GUILayout.Width(40f))) weatherPage = Mathf.Max(0, weatherPage - 1);
                GUILayout.Label(plugin.T("Страница ", "Page ") + (weatherPage + 1) + " / " + pages, GUILayout.Width(135f));
                if (GUILayout.Button(">", GUILayout.Width(40f))) weatherPage = Mathf.Min(pages - 1, weatherPage + 1);
                GUILayout.EndHorizontal();
                // Steps through the page in rows of 3. Example: page index 2 of 40 names covers
                // indices 36..39, drawn as rows 36..38 and 39.
                for (int i = weatherPage * perPage; i < Math.Min(knownWeather.Length, (weatherPage + 1) * perPage); i += 3)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i; j < Math.Min(i + 3, knownWeather.Length); j++)
                    {
                        string name = knownWeather[j];
                        // The tooltip carries the raw environment id, while the label is the
                        // localized name.
                        if (GUILayout.Button(new GUIContent(WeatherLabel(name, plugin.RU), name))) SetWeather(plugin, name);
                    }
                    GUILayout.EndHorizontal();
                }
            }
            // An empty name clears the local override.
            if (GUILayout.Button(plugin.T("Вернуть обычную погоду", "Reset normal weather"))) SetWeather(plugin, "");
            if (GUILayout.Button(plugin.T("Применить выбранную погоду всем (хост + мод у игроков)", "Apply selected weather to all modded clients (host)")))
            {
                // A non-owner with permission asks the host to apply chosenWeather, which may be
                // empty to request normal weather.
                if (GameBridge.IsWorldOwner()) ApplyHostWeather(plugin);
                else if (plugin.TerrainAccess.Allowed("weather")) plugin.HostActions.RequestWeather(chosenWeather);
                else plugin.TerrainAccess.Request("weather");
            }
            GUILayout.Label(plugin.T("Синхронизация работает только у игроков с Hackheim Menu; один клиентский мод не меняет погоду у игроков без мода.", "Weather sync requires Hackheim on every client; it cannot force vanilla clients."));

            GUILayout.Space(8f);
            GUILayout.Label(plugin.T("СОБЫТИЯ И РЕЙДЫ [ХОСТ]", "WORLD EVENTS & RAIDS [HOST]"));
            GUILayout.Label(plugin.T("Каталог берётся из текущего мира. Запуск — через игровой SetRandomEvent(RandomEvent, Vector3), если метод доступен.", "Uses the game's live event registry and SetRandomEvent(RandomEvent, Vector3) if supported."));
            RefreshEvents();
            if (eventNames.Length == 0)
                GUILayout.Label(plugin.T("Нет данных о событиях.", "No event entries available."));
            else
            {
                const int perPage = 12;
                // At least one page, although this branch only runs with a non-empty list.
                int pages = Mathf.Max(1, Mathf.CeilToInt(eventNames.Length / (float)perPage));
                eventPage = Mathf.Clamp(eventPage, 0, pages - 1);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("<", GUILayout.Width(35f))) eventPage = Mathf.Max(0, eventPage - 1);
                GUILayout.Label(plugin.T("Страница ", "Page ") + (eventPage + 1) + "/" + pages, GUILayout.Width(130f));
                if (GUILayout.Button(">", GUILayout.Width(35f))) eventPage = Mathf.Min(pages - 1, eventPage + 1);
                GUILayout.EndHorizontal();
                // 12 events per page, one button per row.
                for (int i = eventPage * perPage; i < Math.Min(eventNames.Length, (eventPage + 1) * perPage); i++)
                {
                    string name = eventNames[i];
                    // The background colour is saved and restored around each button so the
                    // highlight colours only the selected event.
                    Color old = GUI.backgroundColor;
                    if (name == chosenEvent) GUI.backgroundColor = new Color(.82f, .22f, .27f);
                    // Clicking only selects; starting needs the confirm button below.
                    if (GUILayout.Button(new GUIContent(EventLabel(name, plugin.RU), name))) chosenEvent = name;
                    GUI.backgroundColor = old;
                }
            }
            GUILayout.Label(plugin.T("Выбрано: ", "Selected: ") + (chosenEvent.Length == 0 ? "—" : EventLabel(chosenEvent, plugin.RU)));
            if (GUILayout.Button(plugin.T("Запустить событие около меня (2 нажатия)", "Start selected event near player (2 clicks)")))
            {
                // A second click within 10 s of the first confirms the start, and the window is
                // closed at once so a third click begins a new confirmation.
                if (Time.unscaledTime < eventConfirmUntil)
                {
                    eventConfirmUntil = 0f;
                    plugin.ClearConfirmationToast();
                    // Same owner / permitted / request-permission routing as the clock and weather
                    // buttons, with the event name sent to the host.
                    if (GameBridge.IsWorldOwner()) StartSelectedEvent(plugin);
                    else if (plugin.TerrainAccess.Allowed("events")) plugin.HostActions.RequestEventStart(chosenEvent);
                    else plugin.TerrainAccess.Request("events");
                }
                else
                {
                    // The first click only opens the confirmation window.
                    eventConfirmUntil = Time.unscaledTime + 10f;
                    plugin.Report(plugin.T("Нажми ещё раз для подтверждения события.", "Click again to confirm event."));
                }
            }
            if (GUILayout.Button(plugin.T("Завершить событие (если API поддерживается)", "Reset event (if supported by API)")))
            {
                // Stopping needs no confirmation and uses the same "events" permission as
                // starting.
                if (GameBridge.IsWorldOwner()) StopEvent(plugin);
                else if (plugin.TerrainAccess.Allowed("events")) plugin.HostActions.RequestEventStop();
                else plugin.TerrainAccess.Request("events");
            }
        }
    }
}
