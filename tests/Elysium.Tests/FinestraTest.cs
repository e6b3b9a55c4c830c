/*
 * Runs the real launcher as a child process on a copy of the build and drives it through the
 * WebView2 stub. Manda writes one JSON command per line to its standard input, and every line the
 * launcher prints is parsed into messaggi. Tests wait on those messages with Attendi, and on files
 * or server requests with Aspetta, which polls instead of sleeping for a fixed time. Server serves
 * news and a manifest whose signature does not verify, so every update in these tests ends in
 * error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using Dati = System.Collections.Generic.Dictionary<string, object>;

namespace Elysium.Tests
{
    // Il launcher com'e' avviato da chi lo usa: mono Elysium.exe da una copia della build, con la
    // console al posto della pagina (la controfigura di WebView2).
    internal sealed class Lancio : IDisposable
    {
        private readonly Process p;
        private readonly List<Dictionary<string, object>> messaggi = new List<Dictionary<string, object>>();

        public Lancio(string radice)
        {
            p = Process.Start(new ProcessStartInfo("mono", "Elysium.exe") {
                WorkingDirectory = radice, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true });
            // Each output line is one JSON object with ev and data; a null Data marks the end of
            // the stream.
            p.OutputDataReceived += (o, e) =>
            {
                if (e.Data == null) return;
                lock (messaggi) messaggi.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.Data));
            };
            p.BeginOutputReadLine();
        }

        // La build accanto ai test, con launcher.json e le controfigure del gioco e delle opzioni.
        public static string Prepara(Cartella c, ServerProva s)
        {
            // Copies every file of the test build into the folder, keeping subfolders; each
            // relative path comes from cutting off the build path and a leading '/'.
            string build = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            {
                string copia = Path.Combine(c.Percorso, f.Substring(build.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(copia));
                File.Copy(f, copia);
            }
            // Points patch and notizie at the test server and names gioco.bin and opzioni.exe as
            // the game and options programs.
            File.WriteAllText(c["launcher/launcher.json"], "{ \"nome\": \"Prova\", \"patch\": \"" + s.Indirizzo
                + "\", \"notizie\": \"" + s.Indirizzo + "/notizie\", \"gioco\": \"gioco.bin\", \"opzioni\": \"opzioni.exe\" }");
            foreach (string nome in new[] { "gioco.bin", "opzioni.exe" })
            {
                // Both are shell scripts that write their working directory to their own name plus
                // .avviato, so a test can see whether and where each one was started. chmod makes
                // them executable.
                File.WriteAllText(c[nome], "#!/bin/sh\npwd > \"$0.avviato\"\n");
                Process.Start("chmod", "+x " + c[nome]).WaitForExit();
            }
            return c.Percorso;
        }

        public void Manda(string riga)
        {
            p.StandardInput.WriteLine(riga);
            p.StandardInput.Flush();
        }

        // Il primo messaggio dell'evento che soddisfa la condizione, tra quelli gia' arrivati o in arrivo.
        public T Attendi<T>(string ev, Func<T, bool> condizione = null) where T : class
        {
            // Each poll scans every message received so far, so a message that arrived before the
            // call is found too; data not of type T is skipped.
            return (T)Aspetta(() =>
            {
                lock (messaggi)
                    return messaggi.Where(m => (string)m["ev"] == ev).Select(m => m["data"]).OfType<T>()
                        .FirstOrDefault(d => condizione == null || condizione(d));
            });
        }

        public int Fine()
        {
            // Waits up to 20 s for the exit and fails the test otherwise.
            Assert.True(p.WaitForExit(20000), "il launcher non si e' chiuso");
            return p.ExitCode;
        }

        public static object Aspetta(Func<object> cosa)
        {
            // Polls every 50 ms for up to 30 s. A result counts only when it is neither null nor a
            // boxed false, so a condition that returns bool works here too.
            for (var orologio = Stopwatch.StartNew(); orologio.Elapsed.TotalSeconds < 30; Thread.Sleep(50))
            {
                object r = cosa();
                if (r != null && !false.Equals(r)) return r;
            }
            throw new TimeoutException("atteso invano");
        }

        public void Dispose()
        {
            // Kills a launcher that is still running; errors, such as the process having already
            // exited, are ignored.
            try { if (!p.HasExited) p.Kill(); } catch { }
        }
    }

    public class FinestraTest
    {
        private const string NOTIZIE = "[{\"title\":\"Uno\",\"date\":\"2026-12-01\",\"text\":\"a\",\"url\":\"https://x.example/1\"},{\"title\":\"Due\",\"text\":\"b\"}]";

        private static ServerProva Server()
        {
            var s = new ServerProva();
            s.Metti("/notizie", NOTIZIE);
            // Un manifest che nessuna firma di qui puo' rendere valido per la chiave incorporata.
            s.Metti("/elysium.json", "{\"creato\":\"2026-12-01\",\"file\":[]}");
            s.Metti("/elysium.json.sig", Convert.ToBase64String(new byte[64]));
            return s;
        }

        [Fact]
        public void ProntoMandaReadyStatoNotizieEPoiLErrore()
        {
            using (var c = new Cartella())
            using (var s = Server())
            using (var l = new Lancio(Lancio.Prepara(c, s)))
            {
                // After pronto, the launcher sends ready, then a checking status and the news
                // feed.
                l.Manda("{\"cmd\":\"pronto\"}");
                var pronto = l.Attendi<Dati>("ready");
                Assert.Equal("Prova", pronto["name"]);
                Assert.Equal("1.0.0", pronto["version"]);
                Assert.Equal("it", pronto["language"]);
                Assert.Equal(new object[] { "en", "it" }, ((IEnumerable)pronto["languages"]).Cast<object>());
                l.Attendi<Dati>("status", d => (string)d["phase"] == "checking");
                var feed = l.Attendi<ArrayList>("feed");
                // The feed must be the server's JSON unchanged; both sides are re-serialized so
                // that they are compared in the same form.
                Assert.Equal(new JavaScriptSerializer().Serialize(new JavaScriptSerializer().DeserializeObject(NOTIZIE)),
                    new JavaScriptSerializer().Serialize(feed));
                Assert.True(s.Chiesto("/notizie?lang=it"));
                // The manifest signature does not verify, so the update ends in error with the
                // message UPDATE_FAILED.
                var errore = l.Attendi<Dati>("status", d => (string)d["phase"] == "error");
                Assert.Equal("UPDATE_FAILED", errore["message"]);
            }
        }

        [Fact]
        public void LinguaSalvaIlCodiceERichiedeLeNotizie()
        {
            using (var c = new Cartella())
            using (var s = Server())
            {
                string radice = Lancio.Prepara(c, s);
                using (var l = new Lancio(radice))
                {
                    l.Manda("{\"cmd\":\"pronto\"}");
                    l.Manda("{\"cmd\":\"lingua\",\"codice\":\"en\"}");
                    Lancio.Aspetta(() => s.Chiesto("/notizie?lang=en"));
                    // xx is not accepted: no news request is made for it.
                    l.Manda("{\"cmd\":\"lingua\",\"codice\":\"xx\"}");
                    l.Manda("{\"cmd\":\"close\"}");
                    l.Fine();
                }
                // lingua.txt keeps the last accepted code.
                Assert.Equal("en", File.ReadAllText(c["launcher/lingua.txt"]));
                Assert.False(s.Chiesto("/notizie?lang=xx"));
                // A new launch reads the saved language back.
                using (var l = new Lancio(radice))
                {
                    l.Manda("{\"cmd\":\"pronto\"}");
                    Assert.Equal("en", l.Attendi<Dati>("ready")["language"]);
                }
            }
        }

        [Fact]
        public void OpzioniPartonoNellaCartellaEGiocaNoSenzaAggiornamento()
        {
            using (var c = new Cartella())
            using (var s = Server())
            {
                using (var l = new Lancio(Lancio.Prepara(c, s)))
                {
                    // play arrives before any update is ready, so the game must not start, while
                    // options does start.
                    l.Manda("{\"cmd\":\"play\"}");
                    l.Manda("{\"cmd\":\"options\"}");
                    l.Manda("{\"cmd\":\"close\"}");
                    l.Fine();
                }
                // Waits for content and not just the file, since the shell's redirection creates
                // the file before pwd writes into it.
                Lancio.Aspetta(() => File.Exists(c["opzioni.exe.avviato"]) && File.ReadAllText(c["opzioni.exe.avviato"]) != "");
                // opzioni.exe ran with the launcher's root as its working directory.
                Assert.Equal(c.Percorso, File.ReadAllText(c["opzioni.exe.avviato"]).Trim());
                Assert.False(File.Exists(c["gioco.bin.avviato"]));
                Assert.DoesNotContain("avviato gioco.bin", File.ReadAllText(c["launcher/launcher.log"]));
            }
        }

        [Fact]
        public void CloseChiudeConCodiceZero()
        {
            using (var c = new Cartella())
            using (var s = Server())
            using (var l = new Lancio(Lancio.Prepara(c, s)))
            {
                // close ends the process with exit code 0.
                l.Manda("{\"cmd\":\"close\"}");
                Assert.Equal(0, l.Fine());
            }
        }
    }
}
