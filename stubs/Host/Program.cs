// The start (stand-in of the loader and the engine's player loop): builds the stand-in world, loads the mod and runs
// one script command a line from a file, or from stdin ("-") where each command answers "ok" or "error: ..." so that
// another process can drive it; between stdin lines frames keep running in wall time so the network stays live.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace StandIn.Host
{
    using Console = System.Console; // the game has a Console of its own

    public static class Program
    {
        const string Usage = "usage: Host [--mode single|host|guest|dedicated|menu] [--port N] [--name P] [--data DIR] [--manifest FILE|DIR] <script file | ->";

        public static int Main(string[] args)
        {
            string mode = "single", name = "Tester", data = null, manifest = null, script = null;
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.StartsWith("--") && i + 1 >= args.Length) { Console.Error.WriteLine(Usage); return 2; }
                if (a == "--mode") mode = args[++i];
                else if (a == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (a == "--name") name = args[++i];
                else if (a == "--data") data = args[++i];
                else if (a == "--manifest") manifest = args[++i];
                else script = a;
            }
            if (script == null || !new[] { "single", "host", "guest", "dedicated", "menu" }.Contains(mode)) { Console.Error.WriteLine(Usage); return 2; }
            if (port == 0 && mode != "single") port = 27999;
            bool live = script == "-";
            BlockingCollection<string> lines = new BlockingCollection<string>();
            if (live) new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            else { foreach (string l in File.ReadAllLines(script)) lines.Add(l); lines.CompleteAdding(); }

            using (ManifestServer server = manifest != null ? new ManifestServer(manifest) : null)
            using (HostRunner run = HostRunner.Start(mode, data, port, name, true))
            {
                Console.WriteLine("started " + mode + (mode == "single" ? "" : " port " + port) + ", data " + run.DataDir);
                if (server != null)
                {
                    Console.WriteLine("manifest: " + server.Url);
                    run.Configure("Updates", "ManifestUrls", server.Url + "?id={id}");
                }
                run.LoadPlugin();
                int shown = 0, failed = 0;
                while (!lines.IsCompleted)
                {
                    string line;
                    if (!lines.TryTake(out line, live ? 33 : -1)) { if (live) run.Frames(1); continue; }
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line == "quit") { if (live) Console.WriteLine("ok"); break; }
                    try
                    {
                        if (line == "log") { lock (run.Log) { foreach (string l in run.Log.Skip(shown)) Console.WriteLine(l); shown = run.Log.Count; } }
                        else Do(run, line);
                        if (live) Console.WriteLine("ok");
                    }
                    catch (Exception e)
                    {
                        // The detail (a GUI dump) goes first so that the "error:" line ends the command's output.
                        string[] msg = e.Message.Split('\n');
                        foreach (string l in msg.Skip(1)) Console.WriteLine(l);
                        Console.WriteLine("error: " + msg[0]);
                        failed++;
                    }
                }
                return failed > 0 ? 1 : 0;
            }
        }

        static void Do(HostRunner run, string line)
        {
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "press": run.Press(arg); break;
                case "hold": run.Hold(arg); break;
                case "release": run.Release(arg); break;
                case "click":
                    {
                        // "click TEXT #N": the N-th control with that text.
                        Match m = Regex.Match(arg, @"^(.*\S)\s+#(\d+)$");
                        if (m.Success) run.Click(m.Groups[1].Value, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)); else run.Click(arg);
                        break;
                    }
                case "wheel": run.Wheel(Num(arg)); break;
                case "drag":
                    {
                        float[] v = Nums(arg);
                        if (v.Length < 2 || v.Length > 3) throw new ArgumentException("expected DX DY [FRAMES], got \"" + arg + "\"");
                        run.Drag(v[0], v[1], v.Length > 2 ? (int)v[2] : 5);
                        break;
                    }
                case "use": run.Use(arg); break;
                case "take": run.Take(); break;
                case "unload": run.Unload(); break;
                case "slider": { int eq = Eq(arg, arg.LastIndexOf('=')); run.SetSlider(arg.Substring(0, eq).Trim(), Num(arg.Substring(eq + 1))); break; }
                case "type": { int eq = Eq(arg, arg.IndexOf('=')); run.Type(arg.Substring(0, eq).Trim(), arg.Substring(eq + 1).Trim()); break; }
                case "aim": run.AimAt(Vec(arg)); break;
                case "move": run.MovePlayer(Vec(arg)); break;
                case "wait": run.Wait(Num(arg)); break;
                case "frames": run.Frames(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "gui": Console.Write(run.Gui()); break;
                case "world": Console.Write(run.WorldDump()); break;
                default: throw new ArgumentException("unknown command \"" + line + "\"");
            }
        }

        static int Eq(string arg, int at) { if (at < 0) throw new ArgumentException("expected LABEL = VALUE, got \"" + arg + "\""); return at; }
        static float Num(string s) { return float.Parse(s.Trim(), CultureInfo.InvariantCulture); }
        static float[] Nums(string s) { return s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray(); }
        static Vector3 Vec(string s)
        {
            float[] v = Nums(s);
            if (v.Length != 3) throw new ArgumentException("expected X Y Z, got \"" + s + "\"");
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}
