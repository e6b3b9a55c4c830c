/*
 * A local HTTP server where each path maps to fixed bytes and a background thread answers each
 * request, recording its path and query first. Tests fill paths with Metti, check requests with
 * Chiesto or Richieste, and set Muto to make one path hang.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Elysium.Tests
{
    // Un piccolo server HTTP su 127.0.0.1: serve i byte messi in File e annota ogni richiesta.
    internal sealed class ServerProva : IDisposable
    {
        private readonly HttpListener ascolto = new HttpListener();
        public readonly Dictionary<string, byte[]> File = new Dictionary<string, byte[]>();
        public readonly List<string> Richieste = new List<string>();
        public readonly string Indirizzo;
        // Una via a cui il server non risponde mai.
        public string Muto;

        public ServerProva()
        {
            // Port 0 lets the system choose a free port; the TcpListener closes at once and
            // HttpListener takes that port.
            var libera = new TcpListener(IPAddress.Loopback, 0);
            libera.Start();
            Indirizzo = "http://127.0.0.1:" + ((IPEndPoint)libera.LocalEndpoint).Port;
            libera.Stop();
            ascolto.Prefixes.Add(Indirizzo + "/");
            ascolto.Start();
            new Thread(Servi) { IsBackground = true }.Start();
        }

        public void Metti(string via, string testo)
        {
            lock (File) File[via] = Encoding.UTF8.GetBytes(testo);
        }

        public bool Chiesto(string richiesta)
        {
            lock (Richieste) return Richieste.Contains(richiesta);
        }

        private void Servi()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends the thread.
                try { c = ascolto.GetContext(); } catch { return; }
                byte[] b;
                lock (Richieste) Richieste.Add(c.Request.Url.PathAndQuery);
                // A request to Muto is recorded but never answered or closed, so the client waits
                // until its own timeout.
                if (c.Request.Url.AbsolutePath == Muto) continue;
                lock (File) File.TryGetValue(c.Request.Url.AbsolutePath, out b);
                try
                {
                    // Unknown paths get a 404 with no body, and write errors are ignored.
                    if (b == null) c.Response.StatusCode = 404;
                    else { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                    c.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            try { ascolto.Close(); } catch { }
        }
    }
}
