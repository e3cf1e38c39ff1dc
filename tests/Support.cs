// Test support: the mod is started by the stand-in loader (stubs/Host) on the stand-in world, and driven as a
// player would: hotkeys, clicks on controls by their text, sliders, typed text, aim.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using StandIn.Host;
using UnityEngine;
using Xunit;

// One engine and one world per process: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeltaVik.Tests
{
    /// <summary>A single-player world with the mod, started once for a test class.</summary>
    public sealed class World : IDisposable
    {
        public HostRunner Run { get; }
        public World() { Run = HostRunner.Start("single"); Dismiss(Run); }
        public void Dispose() => Run.Dispose();

        /// <summary>The first world entry asks about the settings profile and holds the hotkeys until answered.</summary>
        public static void Dismiss(HostRunner run) { run.Frames(2); run.Press("N"); }
    }

    /// <summary>The stand-in world's ground: its height, and the point on it, at (x, z).</summary>
    public static class Ground
    {
        public static float H(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
        public static Vector3 G(float x, float z) => new Vector3(x, H(x, z), z);
    }

    public static class Mod
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>A field or property of the mod object (or of a class's statics), read as the window would show it.</summary>
        public static object Get(object target, string member)
        {
            Type t = target as Type ?? target.GetType();
            object inst = target is Type ? null : target;
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, Any | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(inst);
                PropertyInfo p = t.GetProperty(member, Any | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(inst);
            }
            throw new MissingMemberException(member);
        }
        public static T Get<T>(object target, string member) => (T)Get(target, member);
        public static object Call(object target, string method, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethods(Any).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return m.Invoke(target is Type ? null : target, args);
        }
        public static Type Type(string name) => typeof(Xunit.Assert).Assembly == null ? null : Assembly.Load("WeltaVik").GetType("WeltaVik." + name, true);

        /// <summary>The toast the player sees now (info, warning or confirmation).</summary>
        public static string Toast(HostRunner run) => Get<string>(run.Plugin, "confirmationToast");
        /// <summary>The window's status line (Report).</summary>
        public static string Status(HostRunner run) => Get<string>(run.Plugin, "lastStatus");

        /// <summary>Opens the menu on a category tab and, when given, a sub-page tab.</summary>
        public static void Open(HostRunner run, string category, string sub = null)
        {
            if (!Get<bool>(run.Plugin, "showing")) { run.Press("F1"); run.Wait(0.5f); }
            run.Click(category); run.Frames(1);
            if (sub != null) { run.Click(sub); run.Frames(1); }
        }

        public static void Close(HostRunner run)
        {
            if (Get<bool>(run.Plugin, "showing")) { run.Press("F1"); run.Wait(0.5f); }
        }
    }

    /// <summary>
    /// A second start, joined as a guest to the host running in this process, driven line by line through the
    /// start's stdin protocol. While it answers, the host keeps running frames in wall time so that requests cross both ways.
    /// </summary>
    public sealed class Guest : IDisposable
    {
        readonly Process process;
        readonly HostRunner host;
        readonly List<string> lines = new List<string>();
        readonly AutoResetEvent arrived = new AutoResetEvent(false);
        public readonly List<string> Output = new List<string>();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        public Guest(HostRunner host, int port, string name = "Guest")
        {
            this.host = host;
            string dll = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" --mode guest --port " + port + " --name " + name + " -")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (lines) lines.Add(e.Data); arrived.Set(); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add("stderr: " + e.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            Until(l => l.StartsWith("started "), 60);
            Do("press N");
        }

        /// <summary>Runs one command on the guest; returns its output; throws on "error:".</summary>
        public List<string> Do(string command, float timeoutSeconds = 60)
        {
            lock (lines) lines.Clear();
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            List<string> got = Until(l => l == "ok" || l.StartsWith("error:"), timeoutSeconds);
            if (got.Last().StartsWith("error:")) throw new InvalidOperationException("guest: " + command + "\n" + string.Join("\n", got));
            return got;
        }

        /// <summary>Lets both sides run for a while (the guest in wall time, the host by frames).</summary>
        public List<string> Wait(float seconds) => Do("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>The guest's log since its start (mod log lines and toasts).</summary>
        public string Log() { Output.AddRange(Do("log")); return string.Join("\n", Output); }

        List<string> Until(Func<string, bool> done, float timeoutSeconds)
        {
            var sw = Stopwatch.StartNew();
            int seen = 0;
            while (sw.Elapsed.TotalSeconds < timeoutSeconds)
            {
                lock (lines)
                    for (; seen < lines.Count; seen++)
                        if (done(lines[seen])) return lines.Take(seen + 1).ToList();
                // The host's frames keep to wall time (HostRunner.Wait paces them), so game time never runs ahead.
                if (host != null) host.Wait(HostRunner.Dt); else arrived.WaitOne(30);
                if (process.HasExited) break;
            }
            lock (lines) throw new TimeoutException("guest did not answer:\n" + string.Join("\n", lines));
        }

        public void Dispose()
        {
            try { process.StandardInput.WriteLine("quit"); process.StandardInput.Flush(); if (!process.WaitForExit(5000)) process.Kill(true); }
            catch (Exception) { }
            process.Dispose();
        }
    }
}
