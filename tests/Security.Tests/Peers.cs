using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Security.Tests
{
    /// <summary>A loopback HTTP peer: GET serves Served, any other method stores its body in Received.</summary>
    public sealed class HttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public byte[] Served;
        public byte[] Received;
        public string ReceivedContentType;
        public string Url { get; }

        public HttpPeer()
        {
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = _listener.GetContext(); } catch (Exception) { return; }
                    if (c.Request.HttpMethod == "GET")
                    {
                        c.Response.ContentLength64 = Served.Length;
                        c.Response.OutputStream.Write(Served, 0, Served.Length);
                    }
                    else
                    {
                        var ms = new MemoryStream();
                        c.Request.InputStream.CopyTo(ms);
                        Received = ms.ToArray();
                        ReceivedContentType = c.Request.ContentType;
                    }
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A loopback FTP peer (passive mode, one file): RETR serves Served, STOR stores into Received.</summary>
    public sealed class FtpPeer : IDisposable
    {
        private readonly TcpListener _control = new TcpListener(IPAddress.Loopback, 0);
        public byte[] Served;
        public byte[] Received;
        public string User;
        public string Url => $"ftp://127.0.0.1:{((IPEndPoint)_control.LocalEndpoint).Port}/doc.pdf";

        public FtpPeer()
        {
            _control.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = _control.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }

        private void Session(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                void Reply(string line) { var b = Encoding.ASCII.GetBytes(line + "\r\n"); stream.Write(b, 0, b.Length); }
                TcpListener data = null;
                Reply("220 ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var command = line.Split(' ')[0].ToUpperInvariant();
                    var argument = line.Length > command.Length ? line.Substring(command.Length + 1) : "";
                    switch (command)
                    {
                        case "USER": User = argument; Reply("331 password"); break;
                        case "PASS": Reply("230 logged in"); break;
                        case "PWD": Reply("257 \"/\""); break;
                        case "CWD": Reply("250 ok"); break;
                        case "TYPE": Reply("200 ok"); break;
                        case "SIZE": Reply(Served == null ? "550 none" : "213 " + Served.Length); break;
                        case "PASV":
                            data = new TcpListener(IPAddress.Loopback, 0);
                            data.Start();
                            var port = ((IPEndPoint)data.LocalEndpoint).Port;
                            Reply($"227 Entering Passive Mode (127,0,0,1,{port / 256},{port % 256})");
                            break;
                        case "RETR":
                            Reply("150 sending");
                            using (var d = data.AcceptTcpClient()) d.GetStream().Write(Served, 0, Served.Length);
                            data.Stop();
                            Reply("226 done");
                            break;
                        case "STOR":
                            Reply("150 receiving");
                            using (var d = data.AcceptTcpClient())
                            {
                                var ms = new MemoryStream();
                                d.GetStream().CopyTo(ms);
                                Received = ms.ToArray();
                            }
                            data.Stop();
                            Reply("226 stored");
                            break;
                        case "QUIT": Reply("221 bye"); return;
                        default: Reply("200 ok"); break;
                    }
                }
            }
        }

        public void Dispose() => _control.Stop();
    }
}
