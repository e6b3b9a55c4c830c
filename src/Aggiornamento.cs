/*
 * Brings the local game folder in line with a signed remote manifest, then reports progress
 * through the `manda` callback as named events with dictionary payloads. `Avvia` starts `Giro` on
 * a background task. `Giro` reads and verifies the manifest, and may replace and restart the
 * launcher. It then checks every listed file against a persisted hash cache, downloads the missing
 * or differing ones with parallel workers, creates the listed folders and deletes the listed
 * leftovers. The cache dictionary is shared between the check phase, the download workers (under a
 * lock) and `SalvaCache`. A run ends in `ready` or `error`, or silently when it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Elysium
{
    // Il controllo dei file e lo scaricamento di quelli che mancano o cambiano.
    // Il patch e' una cartella remota: elysium.json con l'elenco e le impronte
    // di ogni file, la sua firma, e i file puntati da li'.
    internal sealed class Aggiornamento
    {
        // Operai in parallelo e tentativi per file.
        private const int OPERAI = 4;
        /// <summary>
        /// Used by `Scarica`: a file's third failure aborts the whole download phase.
        /// </summary>
        private const int TENTATIVI = 3;

        /// <summary>
        /// Game folder root; every manifest path is resolved under it and checked by
        /// `PercorsoAmmesso`.
        /// </summary>
        private readonly string radice;
        private readonly Configurazione cfg;
        /// <summary>
        /// Receives an event name ("status", "progress", "error") and its payload; it is called
        /// from worker threads too.
        /// </summary>
        private readonly Action<string, object> manda;
        /// <summary>
        /// JSON map from relative path to the length, write time and hash last computed, so
        /// unchanged files are not reread.
        /// </summary>
        private readonly string percorsoCache;
        /// <summary>
        /// Replaced on each `Avvia`, so only the newest run's token is live.
        /// </summary>
        private CancellationTokenSource ferma;
        /// <summary>
        /// Set by `Avvia` and never cleared here.
        /// </summary>
        public bool Avviato;
        /// <summary>
        /// True only once a run has passed every phase; `Avvia` resets it.
        /// </summary>
        public bool Pronto;

        public Aggiornamento(string radice, Configurazione cfg, Action<string, object> manda)
        {
            this.radice = radice;
            this.cfg = cfg;
            this.manda = manda;
            percorsoCache = Path.Combine(radice, "launcher", "cache.json");
            // Resti dell'autoaggiornamento precedente.
            try
            {
                // Removes the `.vecchio` copy left when `AggiornaSeStesso` renamed the previous
                // executable; any failure is ignored.
                foreach (string f in Directory.GetFiles(radice, "*.vecchio")) File.Delete(f);
            }
            catch { }
        }

        public void Ferma()
        {
            // Only signals the token; `Giro` stops at its next cancellation check and swallows the
            // cancel.
            if (ferma != null) ferma.Cancel();
        }

        public void Avvia()
        {
            // Cancelling first means two runs never keep working on the same folder for long.
            if (ferma != null) ferma.Cancel();
            ferma = new CancellationTokenSource();
            Avviato = true;
            Pronto = false;
            var t = ferma.Token;
            // The task is not awaited; results and failures reach the caller only through `manda`
            // and `Pronto`.
            Task.Run(() => Giro(t));
        }

        private void Stato(string fase, string messaggio)
        {
            // A null message becomes an empty string, so the payload always carries both keys.
            manda("status", new Dictionary<string, object> {
                { "phase", fase }, { "message", messaggio ?? "" } });
        }

        /// <summary>
        /// The order matters: the self-update comes before anything else, and deletions come after
        /// downloads.
        /// </summary>
        private async Task Giro(CancellationToken t)
        {
            try
            {
                Stato("checking", null);
                var manifest = await LeggiManifest(t);

                // Prima di tutto i file del launcher: se c'e' una versione
                // nuova si sostituisce e riparte lui, gli altri controlli li
                // fa quello nuovo.
                var l = manifest.ContainsKey("launcher") ? manifest["launcher"] as Dictionary<string, object> : null;
                if (l != null)
                {
                    // A true result is never really returned, because `AggiornaSeStesso` exits the
                    // process after starting the new copy.
                    if (await AggiornaSeStesso(l, t)) return;
                }

                var voci = Voci(manifest);
                Stato("verifying", null);
                var cache = LeggiCache();
                var mancanti = new List<VoceManifest>();
                // Only entries without `m` are hashed, so only their `b` counts toward the verify
                // percentage.
                long totaleControllo = voci.Where(v => !v.m).Sum(v => v.b);
                long letti = 0;
                var ultimo = Stopwatch.StartNew();
                // The counter is fed by hashing, and progress is sent at most once per 120 ms.
                // Example: for totals 100 and 300 where the first file is served from cache,
                // `letti` is 100, which reports 25%.
                Action<long> conta = n =>
                {
                    letti += n;
                    if (ultimo.ElapsedMilliseconds > 120)
                    {
                        ultimo.Restart();
                        manda("progress", new Dictionary<string, object> {
                            { "phase", "verifying" },
                            { "percent", totaleControllo > 0 ? letti * 100.0 / totaleControllo : 0.0 } });
                    }
                };

                foreach (var v in voci)
                {
                    t.ThrowIfCancellationRequested();
                    string f = Percorso(v.p);
                    // Missing files are queued. A non-`m` entry still advances `letti` so the bar
                    // reaches 100%.
                    if (!File.Exists(f)) { mancanti.Add(v); if (!v.m) letti += v.b; continue; }
                    // Entries with `m` are only checked for existence; once present they are never
                    // compared or replaced.
                    if (v.m) continue;
                    var info = new FileInfo(f);
                    // A length mismatch queues the file without hashing it.
                    if (info.Length != v.b) { letti += v.b; mancanti.Add(v); continue; }
                    // Se la data e la dimensione sono quelle di prima si
                    // ricicla l'impronta senza rileggere; altrimenti calcolo
                    // e memorizzo.
                    string h;
                    Dictionary<string, object> prima;
                    // The cached hash is reused only when both the length and the UTC write ticks
                    // match exactly. Any touch to the file forces a rehash.
                    if (cache.TryGetValue(v.p, out prima)
                        && Convert.ToInt64(prima["b"]) == info.Length
                        && Convert.ToInt64(prima["t"]) == info.LastWriteTimeUtc.Ticks)
                    {
                        h = prima["h"] as string;
                        letti += v.b;
                    }
                    else
                    {
                        h = Xxh64.DiFile(f, conta);
                        cache[v.p] = new Dictionary<string, object> {
                            { "b", info.Length }, { "t", info.LastWriteTimeUtc.Ticks }, { "h", h } };
                    }
                    // The comparison is ordinal and case-sensitive against the manifest's `h`.
                    if (h != v.h) mancanti.Add(v);
                }
                // Saved before downloading, so hashes computed here survive a failed download
                // phase.
                SalvaCache(cache);

                // Any exception from `Scarica` skips folders, deletions and `Pronto`, and lands in
                // the error branch.
                if (mancanti.Count > 0)
                    await Scarica(mancanti, cache, t);

                // A plain string is excluded because it is enumerable too and would otherwise be
                // walked character by character.
                if (manifest.ContainsKey("cartelle") && manifest["cartelle"] is System.Collections.IEnumerable
                    && !(manifest["cartelle"] is string))
                {
                    foreach (var c in (System.Collections.IEnumerable)manifest["cartelle"])
                    {
                        string dir = c as string;
                        if (dir != null && PercorsoAmmesso(dir)) Directory.CreateDirectory(Percorso(dir));
                    }
                }

                // Le cancellazioni ultime: tolgono cio' che resta da versioni
                // vecchie.
                if (manifest.ContainsKey("da_cancellare") && manifest["da_cancellare"] is System.Collections.IEnumerable
                    && !(manifest["da_cancellare"] is string))
                {
                    // Each path goes through `PercorsoAmmesso`. A failed delete is logged and does
                    // not stop the run.
                    Stato("cleaning", null);
                    foreach (var voce in (System.Collections.IEnumerable)manifest["da_cancellare"])
                    {
                        string rel = voce as string;
                        if (rel == null || !PercorsoAmmesso(rel)) continue;
                        try
                        {
                            string f = Percorso(rel);
                            if (File.Exists(f)) { File.Delete(f); Registro.Scrivi("cancellato " + rel); }
                        }
                        catch (Exception e) { Registro.Scrivi("non cancellato " + rel + ": " + e.Message); }
                    }
                }

                // Saved again because the download workers removed the entries of replaced files.
                SalvaCache(cache);
                // Reached only when every phase completed without throwing.
                Pronto = true;
                manda("progress", new Dictionary<string, object> { { "phase", "ready" }, { "percent", 100 } });
                Stato("ready", null);
                Registro.Scrivi("pronto: " + voci.Count + " file controllati, " + mancanti.Count + " scaricati");
            }
            // Only a cancel asked through Ferma or Avvia ends quietly; a client timeout is an error.
            catch (OperationCanceledException) when (t.IsCancellationRequested) { }
            catch (Exception e)
            {
                Registro.Scrivi("aggiornamento fallito: " + e);
                manda("error", new Dictionary<string, object> { { "message", "UPDATE_FAILED" } });
                Stato("error", "UPDATE_FAILED");
            }
        }

        /// <summary>
        /// A manifest is returned only if it passes the signature check and `NonPiuVecchio`.
        /// </summary>
        private async Task<Dictionary<string, object>> LeggiManifest(CancellationToken t)
        {
            using (var h = Client(TimeSpan.FromSeconds(20)))
            {
                // Il manifest viene dallo stesso posto dei file: la firma e la
                // data servono a tenere per buono solo un manifest valido e
                // non piu' vecchio dell'ultimo visto.
                for (int tentativo = 1; ; tentativo++)
                {
                    // The ticks query parameter changes on every request, so intermediate caches
                    // do not answer. A non-success status throws at once and is not retried.
                    byte[] dati = await (await h.GetAsync(cfg.patch + "/elysium.json?t=" + DateTime.UtcNow.Ticks, t))
                        .EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                    // The signature file is fetched fresh on each attempt, together with the
                    // manifest bytes it must match.
                    string firma = (await h.GetStringAsync(cfg.patch + "/elysium.json.sig?t=" + DateTime.UtcNow.Ticks))
                        .Trim();
                    // Verification runs over the raw bytes before any JSON parsing.
                    if (FirmaValida(dati, firma))
                    {
                        var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        var m = j.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(dati));
                        NonPiuVecchio(m);
                        Registro.Scrivi("manifest " + (m.ContainsKey("versione") ? m["versione"] : "?")
                            + " da " + cfg.patch);
                        return m;
                    }
                    // Two attempts in total, 3 s apart; a second bad signature fails the whole
                    // run.
                    if (tentativo >= 2) throw new InvalidDataException("firma del manifest non valida");
                    await Task.Delay(3000, t);
                }
            }
        }

        // Una copia vecchia del manifest non deve far tornare indietro i
        // file. Si tiene memoria della data dell'ultimo manifest accettato e
        // si rifiuta uno piu' vecchio.
        private void NonPiuVecchio(Dictionary<string, object> m)
        {
            // A missing or empty `creato` is rejected outright rather than treated as the oldest
            // possible value.
            string creato = m.ContainsKey("creato") ? m["creato"] as string : null;
            if (string.IsNullOrEmpty(creato)) throw new InvalidDataException("manifest senza data");
            string mem = Path.Combine(radice, "launcher", "manifest.txt");
            string visto = null;
            try { if (File.Exists(mem)) visto = File.ReadAllText(mem).Trim(); } catch { }
            // The comparison is ordinal on the strings, and an equal value passes. If the record
            // is missing or unreadable, any dated manifest is accepted.
            if (!string.IsNullOrEmpty(visto) && string.CompareOrdinal(creato, visto) < 0)
                throw new InvalidDataException("manifest piu' vecchio di quello gia' visto (" + creato + " < " + visto + ")");
            // The newly accepted value is stored even before any file is downloaded; a write
            // failure is ignored.
            try { File.WriteAllText(mem, creato); } catch { }
        }

        // Il manifest e' firmato in ECDSA P-256. Senza firma valida non si
        // scarica nulla.
        private static readonly string CHIAVE_PUBBLICA = "LI0nyVUJE1X0Z6X+0d+Wj0jnCa6ZkcTB9HOfLNYpts+mQC0OowZVLWM9LoGHkQiDRB+rwgm5Z/WCR7rVWPPqUA==";

        /// <summary>
        /// Produces lowercase hex without separators; for example bytes 0xAB 0x01 become "ab01".
        /// </summary>
        private static string Esadecimale(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the SHA-256 text from key `s`. A missing value or one of the wrong length throws
        /// and aborts the run.
        /// </summary>
        private static string Sha256Obbligatorio(Dictionary<string, object> d)
        {
            string h = d.ContainsKey("s") ? d["s"] as string : null;
            // Must be 64 characters. It is lowercased to match the output of Esadecimale.
            if (h == null || h.Length != 64) throw new InvalidDataException("manca lo SHA-256 nel manifest: " + d["p"]);
            return h.ToLowerInvariant();
        }

        /// <summary>
        /// Any failure returns false and is logged, including bad Base64, a wrong key size or a
        /// malformed signature. The caller then retries or gives up.
        /// </summary>
        private static bool FirmaValida(byte[] dati, string firmaBase64)
        {
            try
            {
                byte[] chiave = Convert.FromBase64String(CHIAVE_PUBBLICA);
                // The CNG public-blob layout is an 8-byte header followed by the 64 key bytes, so
                // 72 bytes in total.
                var blob = new byte[72];
                BitConverter.GetBytes(0x31534345).CopyTo(blob, 0); // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
                // Byte length of each coordinate for this curve.
                BitConverter.GetBytes(32).CopyTo(blob, 4);
                Buffer.BlockCopy(chiave, 0, blob, 8, 64);
                // The signature is checked over the SHA-256 of the data, and `VerifyData` expects
                // it in the raw fixed-size form that CNG uses.
                using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                    return ecdsa.VerifyData(dati, Convert.FromBase64String(firmaBase64));
            }
            catch (Exception e)
            {
                Registro.Scrivi("controllo della firma: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns the `file` list into entries. A missing key or a wrong type throws, so a malformed
        /// manifest fails the run before any file is touched.
        /// </summary>
        private List<VoceManifest> Voci(Dictionary<string, object> manifest)
        {
            var voci = new List<VoceManifest>();
            foreach (var o in (System.Collections.IEnumerable)manifest["file"])
            {
                var d = (Dictionary<string, object>)o;
                var v = new VoceManifest {
                    p = (string)d["p"], h = (string)d["h"], s = Sha256Obbligatorio(d), b = Convert.ToInt64(d["b"]),
                    m = d.ContainsKey("m") && Convert.ToBoolean(d["m"]) };
                // One disallowed path rejects the whole manifest, not just that entry.
                if (!PercorsoAmmesso(v.p)) throw new InvalidDataException("percorso non ammesso nel manifest: " + v.p);
                voci.Add(v);
            }
            return voci;
        }

        // Un percorso del manifest non deve uscire dalla cartella di gioco
        // ("..", percorsi assoluti) e non puo' riguardare il launcher stesso.
        private bool PercorsoAmmesso(string rel)
        {
            // Cheap textual rejections first. Any colon is refused, which also blocks drive
            // letters and alternate streams.
            if (string.IsNullOrEmpty(rel) || rel.Contains("..") || rel.Contains(":")
                || rel.StartsWith("/") || rel.StartsWith("\\")) return false;
            string full = Path.GetFullPath(Path.Combine(radice, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so that a sibling folder sharing the root's name prefix
            // does not match. Example: "." resolves to the root itself and is rejected.
            if (!full.StartsWith(radice.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            // The running executable is refused, so only `AggiornaSeStesso` can replace it.
            return !string.Equals(full, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does no checking of its own; callers must have passed the path through `PercorsoAmmesso`
        /// or taken it from `Voci`.
        /// </summary>
        private string Percorso(string rel)
        {
            return Path.Combine(radice, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Each segment is escaped separately so that slashes survive; for example "dati/mio
        /// file.pak" becomes "dati/mio%20file.pak".
        /// </summary>
        private string Indirizzo(string rel, string impronta)
        {
            // Ogni file porta nell'indirizzo la propria impronta: se cambia,
            // cambia l'indirizzo e le cache intermedie non restituiscono una
            // copia vecchia.
            return cfg.patch + "/file/" + string.Join("/",
                rel.Split('/').Select(Uri.EscapeDataString)) + "?v=" + impronta;
        }

        /// <summary>
        /// Downloads the queued entries with `OPERAI` parallel workers and rethrows the first final
        /// failure once all workers have stopped.
        /// </summary>
        private async Task Scarica(List<VoceManifest> voci, Dictionary<string, Dictionary<string, object>> cache,
            CancellationToken t)
        {
            Stato("downloading", null);
            long totale = voci.Sum(v => v.b);
            long fatti = 0;
            int indice = 0;
            var orologio = Stopwatch.StartNew();
            var ultimo = Stopwatch.StartNew();
            string corrente = "";
            // Piu' operai, ma la barra resta una sola: il file corrente e la
            // velocita' complessiva. Prossimo e fatti condivisi tra gli operai
            // (Interlocked), il resto e' separato per operaio.
            int prossimo = -1;
            Exception errore = null;
            Func<Task> operaio = async () =>
            {
                using (var h = Client(TimeSpan.FromMinutes(30)))
                while (errore == null)
                {
                    // `prossimo` starts at -1, so the first claimed index is 0. Each index is
                    // handed to exactly one worker.
                    int n = Interlocked.Increment(ref prossimo);
                    if (n >= voci.Count) return;
                    var v = voci[n];
                    // Only a label for the progress event; with several workers it shows whichever
                    // file was set last.
                    corrente = v.p;
                    Interlocked.Increment(ref indice);
                    for (int tentativo = 1; ; tentativo++)
                    {
                        long contati = 0;
                        bool ok = false;
                        try
                        {
                            await ScaricaUno(h, v, n2 =>
                            {
                                contati += n2;
                                // The shared byte total drives both the percentage and the speed.
                                // Sends are throttled to one every 150 ms.
                                long visti = Interlocked.Add(ref fatti, n2);
                                if (ultimo.ElapsedMilliseconds > 150)
                                {
                                    ultimo.Restart();
                                    // The floor of half a second avoids huge speeds in the first
                                    // moments.
                                    double secondi = Math.Max(0.5, orologio.Elapsed.TotalSeconds);
                                    manda("progress", new Dictionary<string, object> {
                                        { "phase", "downloading" },
                                        { "percent", totale > 0 ? visti * 100.0 / totale : 0.0 },
                                        { "message", corrente },
                                        { "index", indice },
                                        { "total", voci.Count },
                                        { "downloaded", visti },
                                        { "speed", Velocita(visti / secondi) } });
                                }
                            }, t);
                            // The stale entry is dropped so that the next run rehashes the new
                            // file. The lock matches the one in `SalvaCache`.
                            lock (cache) cache.Remove(v.p);
                            Registro.Scrivi("scaricato " + v.p);
                            ok = true;
                        }
                        // A client timeout is retried like any other failure.
                        catch (OperationCanceledException) when (t.IsCancellationRequested) { throw; }
                        catch (Exception e)
                        {
                            // Quanto contato per questo tentativo torna indietro.
                            Interlocked.Add(ref fatti, -contati);
                            // `contati` has already been subtracted, so progress never counts the
                            // bytes of a failed attempt.
                            Registro.Scrivi("scaricamento di " + v.p + ", tentativo " + tentativo + "/" + TENTATIVI + ": " + e.Message);
                            // Setting `errore` makes every other worker stop before claiming
                            // another file.
                            if (tentativo >= TENTATIVI) { errore = e; return; }
                        }
                        if (ok) break;
                        // The backoff grows: 1.5 s after the first failure and 3 s after the
                        // second. Cancellation interrupts the wait.
                        await Task.Delay(1500 * tentativo, t);
                    }
                }
            };
            var operai = new List<Task>();
            // Each worker owns its `HttpClient` with a 30-minute timeout per request.
            for (int i = 0; i < OPERAI; i++) operai.Add(Task.Run(operaio, t));
            await Task.WhenAll(operai);
            // Thrown only after `WhenAll`, so no worker is still writing when `Giro` handles the
            // error.
            if (errore != null) throw errore;
        }

        // Un file dal patch, scritto in .scaricamento e promosso a suo posto
        // solo se dimensione e impronte tornano.
        private async Task ScaricaUno(HttpClient h, VoceManifest v, Action<int> avanti, CancellationToken t)
        {
            // `FileMode.Create` below truncates any temporary file left over from an earlier
            // failed attempt.
            string f = Percorso(v.p), tmp = f + ".scaricamento";
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // `ResponseHeadersRead` lets the body stream in 64 KB chunks instead of being buffered
            // in memory.
            using (var risposta = await h.GetAsync(Indirizzo(v.p, v.h), HttpCompletionOption.ResponseHeadersRead, t))
            {
                risposta.EnsureSuccessStatusCode();
                var hash = new Xxh64();
                long letti = 0;
                string impronta;
                using (var sha = SHA256.Create())
                {
                    using (var origine = await risposta.Content.ReadAsStreamAsync())
                    using (var destinazione = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        var buf = new byte[65536];
                        int n;
                        // Each chunk feeds both hashes, is written, and is then reported through
                        // `avanti`, in that order.
                        while ((n = await origine.ReadAsync(buf, 0, buf.Length, t)) > 0)
                        {
                            hash.Aggiungi(buf, 0, n);
                            sha.TransformBlock(buf, 0, n, null, 0);
                            await destinazione.WriteAsync(buf, 0, n, t);
                            letti += n;
                            avanti(n);
                        }
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    impronta = Esadecimale(sha.Hash);
                }
                // All three checks must pass: byte count against `b`, the `Xxh64` hex against `h`,
                // and SHA-256 against `s`.
                if (letti != v.b || hash.Esadecimale() != v.h || impronta != v.s)
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("impronta diversa (" + letti + " byte)");
                }
            }
            // The old file is removed first because `File.Move` does not overwrite an existing
            // target.
            if (File.Exists(f)) File.Delete(f);
            File.Move(tmp, f);
        }

        /// <summary>
        /// Each caller disposes the client it receives.
        /// </summary>
        private static HttpClient Client(TimeSpan tempo)
        {
            // With redirects disabled, a 3xx answer fails `EnsureSuccessStatusCode`, so content
            // comes only from the configured host. With decompression off, the hashes are computed
            // over the bytes exactly as sent.
            var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = false });
            h.Timeout = tempo;
            h.DefaultRequestHeaders.UserAgent.ParseAdd("Elysium/" + Programma.VERSIONE);
            return h;
        }

        // Il launcher controlla se stesso: se l'impronta nel patch e' diversa
        // da quella in uso scarica il nuovo, lo controlla, lo mette al proprio
        // posto e lo avvia passandogli il proprio processo da attendere.
        private async Task<bool> AggiornaSeStesso(Dictionary<string, object> lanc, CancellationToken t)
        {
            // Compares the hash of the running executable with the manifest's `h`. An empty
            // expected value means no self-update.
            string qui = Application.ExecutablePath;
            string atteso = lanc["h"] as string;
            if (string.IsNullOrEmpty(atteso) || Xxh64.DiFile(qui, null) == atteso) return false;
            Stato("updating", null);
            Registro.Scrivi("nuova versione del launcher");
            var v = new VoceManifest { p = (string)lanc["p"], h = atteso, s = Sha256Obbligatorio(lanc), b = Convert.ToInt64(lanc["b"]) };
            string nuovo = qui + ".nuovo";
            using (var h = Client(TimeSpan.FromMinutes(5)))
            using (var risposta = await h.GetAsync(Indirizzo(v.p, v.h), t))
            {
                // The whole launcher is read into memory and checked before anything is written to
                // disk.
                byte[] dati = await risposta.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                var hash = new Xxh64();
                hash.Aggiungi(dati, 0, dati.Length);
                string sha;
                using (var a = SHA256.Create()) sha = Esadecimale(a.ComputeHash(dati));
                if (dati.Length != v.b || hash.Esadecimale() != v.h || sha != v.s)
                    throw new InvalidDataException("launcher nuovo: impronta diversa");
                File.WriteAllBytes(nuovo, dati);
            }
            // The running executable is renamed aside rather than overwritten. The next start's
            // constructor removes the `.vecchio` file.
            string vecchio = qui + ".vecchio";
            if (File.Exists(vecchio)) File.Delete(vecchio);
            File.Move(qui, vecchio);
            File.Move(nuovo, qui);
            // The new process receives this process's id after `--attendi`.
            var avvio = new ProcessStartInfo(qui, "--attendi " + Process.GetCurrentProcess().Id);
            avvio.WorkingDirectory = radice;
            avvio.UseShellExecute = false;
            Process.Start(avvio);
            Registro.Scrivi("launcher sostituito, riparte");
            // Ends this process at once, so nothing after the start of the new process runs here.
            Environment.Exit(0);
            return true;
        }

        /// <summary>
        /// Formats a rate, for example 1572864 gives "1.5 MB/s", 2048 gives "2 KB/s" and 500 gives
        /// "500 B/s".
        /// </summary>
        private static string Velocita(double bps)
        {
            if (bps >= 1048576) return (bps / 1048576.0).ToString("0.0") + " MB/s";
            if (bps >= 1024) return (bps / 1024.0).ToString("0") + " KB/s";
            return (long)bps + " B/s";
        }

        /// <summary>
        /// Any read or parse error yields an empty cache, which only means every file is hashed
        /// again. Non-object values are dropped.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> LeggiCache()
        {
            var c = new Dictionary<string, Dictionary<string, object>>();
            try
            {
                if (File.Exists(percorsoCache))
                {
                    var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var d = j.Deserialize<Dictionary<string, object>>(File.ReadAllText(percorsoCache));
                    foreach (var kv in d)
                        if (kv.Value is Dictionary<string, object>) c[kv.Key] = (Dictionary<string, object>)kv.Value;
                }
            }
            catch { }
            return c;
        }

        private void SalvaCache(Dictionary<string, Dictionary<string, object>> c)
        {
            try
            {
                // Locks the same dictionary the download workers lock before removing entries, so
                // it is not serialized while being changed. Write errors are only logged.
                lock (c)
                {
                    var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    File.WriteAllText(percorsoCache, j.Serialize(c));
                }
            }
            catch (Exception e) { Registro.Scrivi("cache non salvata: " + e.Message); }
        }
    }
}
