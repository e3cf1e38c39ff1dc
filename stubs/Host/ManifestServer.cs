// Stand-in of the update feed's web host: a loopback HTTP server answering every GET with a JSON manifest
// (`channel`, `version`) read from a file at request time, so a run or a test can serve a newer version.
// Given a folder, it serves <folder>/<id>.json by the request's id= (the mod's and the launcher's manifests differ).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIn.Host
{
    public sealed class ManifestServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string path;
        public readonly List<string> Requests = new List<string>();
        public string Url { get; }

        public ManifestServer(string path)
        {
            this.path = Path.GetFullPath(path);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                try
                {
                    using (client)
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        string[] request = (reader.ReadLine() ?? "").Split(' ');
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        string target = request.Length > 1 ? request[1] : "/";
                        lock (Requests) Requests.Add(target);
                        Match id = Regex.Match(target, "[?&]id=([^&]+)");
                        string file = Directory.Exists(path) ? Path.Combine(path, Path.GetFileName(id.Success ? Uri.UnescapeDataString(id.Groups[1].Value) : "manifest") + ".json") : path;
                        bool found = File.Exists(file);
                        byte[] body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("not found");
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        public void Dispose() { listener.Stop(); }
    }
}
