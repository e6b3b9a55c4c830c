/*
 * Tests Aggiornamento end to end against a local ServerProva, using a manifest signed with a key
 * pair made here. Firma's static constructor creates a P-256 pair and writes its public half, by
 * reflection, into the private static field CHIAVE_PUBBLICA, so the update accepts signatures made
 * by Firma.Di. Prova sets up one run: a temporary folder, a server, and a manifest whose file list
 * Voce fills while putting each file's bytes on the server. Giro then publishes and signs the
 * manifest, runs Avvia and waits for the ready or error phase. Xxh64Test checks the hash against
 * expected values, both whole and fed in pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Xunit;
using Dati = System.Collections.Generic.Dictionary<string, object>;

namespace Elysium.Tests
{
    // Il manifest dei test e' firmato da una coppia P-256 dei test, generata una volta per tutto
    // l'assembly: la sua meta' pubblica prende il posto di quella del gestore in CHIAVE_PUBBLICA.
    internal static class Firma
    {
        private static readonly AsymmetricCipherKeyPair coppia;

        /// <summary>
        /// Runs once, on the first use of Firma. In Giro that first use is Firma.Di, which is
        /// called before the Aggiornamento is built, so the field already holds the test key by
        /// then.
        /// </summary>
        static Firma()
        {
            var generatore = new ECKeyPairGenerator();
            generatore.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            coppia = generatore.GenerateKeyPair();
            // Normalize yields affine coordinates, and GetEncoded writes each one at the field
            // size, 32 bytes for P-256, so the base64 carries 64 bytes: X, then Y.
            var q = ((ECPublicKeyParameters)coppia.Public).Q.Normalize();
            typeof(Aggiornamento).GetField("CHIAVE_PUBBLICA", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null,
                Convert.ToBase64String(q.AffineXCoord.GetEncoded().Concat(q.AffineYCoord.GetEncoded()).ToArray()));
        }

        /// <summary>
        /// Signs the SHA-256 of the bytes with a deterministic nonce from HMAC-SHA256. It returns
        /// base64 of r and s, each left-padded to 32 bytes, which is the 64-byte r||s layout that
        /// the stub's ECDsaCng.VerifyData reads.
        /// </summary>
        public static string Di(byte[] dati)
        {
            var firmatario = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            firmatario.Init(true, coppia.Private);
            var rs = firmatario.GenerateSignature(SHA256.Create().ComputeHash(dati));
            return Convert.ToBase64String(BigIntegers.AsUnsignedByteArray(32, rs[0]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[1])).ToArray());
        }
    }

    public class AggiornamentoTest
    {
        /// <summary>
        /// The setting for one run. Dispose stops the server before it deletes the folder.
        /// </summary>
        private sealed class Prova : IDisposable
        {
            public readonly Cartella C = new Cartella();
            public readonly ServerProva S = new ServerProva();
            public readonly List<Dati> Elenco = new List<Dati>();
            /// <summary>
            /// creato is the date that a successful run writes to launcher/manifest.txt, and the
            /// date the stale-manifest case is compared with.
            /// </summary>
            public readonly Dati Manifest = new Dati { { "creato", "2026-12-01T10:00:00Z" } };
            public List<string> Stati;
            public Aggiornamento A;

            public Prova()
            {
                Directory.CreateDirectory(C["launcher"]);
                // The log goes into this run's folder, where the rejection tests look for the
                // reason.
                Registro.Percorso = C["launcher/launcher.log"];
                // The manifest holds the list object itself, so entries that Voce adds later are
                // serialized too.
                Manifest["file"] = Elenco;
            }

            public void Locale(string rel, string testo)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(C[rel]));
                File.WriteAllText(C[rel], testo);
            }

            // Una voce del manifest, e i suoi byte sul server.
            public Dati Voce(string rel, string testo, bool m = false)
            {
                // Keys: p is the path, h the XXH64 hex, b the byte length, m a flag and s the
                // lowercase SHA-256 hex, all computed from the UTF-8 text. The first test shows
                // that, with m true, a local copy is kept and only a missing one is fetched.
                byte[] b = Encoding.UTF8.GetBytes(testo);
                var x = new Xxh64();
                x.Aggiungi(b, 0, b.Length);
                var v = new Dati { { "p", rel }, { "h", x.Esadecimale() }, { "b", b.Length }, { "m", m },
                    { "s", BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant() } };
                Elenco.Add(v);
                // Served at /file/ plus the relative path. The update's own requests add a query
                // string, which the first test cuts off.
                S.Metti("/file/" + rel, testo);
                return v;
            }

            // Un giro intero di Avvia, come lo chiama Finestra; torna la fase finale.
            public string Giro(string firmati = null)
            {
                // When firmati is given, it is signed in place of the published JSON, so the
                // signature no longer matches the manifest.
                string json = new JavaScriptSerializer().Serialize(Manifest);
                S.Metti("/elysium.json", json);
                S.Metti("/elysium.json.sig", Firma.Di(Encoding.UTF8.GetBytes(firmati ?? json)));
                var stati = new List<string>();
                // Only status events are kept, collected under the same lock that the wait below
                // takes.
                A = new Aggiornamento(C.Percorso, new Configurazione { patch = S.Indirizzo }, (ev, d) =>
                {
                    if (ev == "status") lock (stati) stati.Add((string)((Dati)d)["phase"]);
                });
                A.Avvia();
                // Polls every 50 ms for up to 30 s and throws TimeoutException if neither final
                // phase arrives.
                Lancio.Aspetta(() => { lock (stati) return stati.Contains("ready") || stati.Contains("error"); });
                Stati = stati;
                return stati.Last();
            }

            // I file di gioco, fuori da launcher/, con il loro contenuto.
            public string Gioco()
            {
                // Builds path=content lines for every file outside launcher/, in ordinal order, so
                // two snapshots are equal only when no game file was added, removed or changed.
                return string.Join("\n", Directory.GetFiles(C.Percorso, "*", SearchOption.AllDirectories)
                    .Where(f => !f.StartsWith(C["launcher"])).OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => f + "=" + File.ReadAllText(f)));
            }

            public void Dispose()
            {
                S.Dispose();
                C.Dispose();
            }
        }

        [Fact]
        public void UnAggiornamentoIncontraOgniCasoDellaVerifica()
        {
            using (var p = new Prova())
            {
                // Each entry covers one verify case: a missing file, a wrong size, the same
                // 54-byte length with different content, a file already correct, and two m
                // entries, one present locally and one absent.
                p.Voce("dati/mancante.bin", new string('a', 100));
                p.Voce("dati/taglia.bin", "della misura giusta");
                p.Locale("dati/taglia.bin", "corto");
                p.Voce("dati/contenuto.bin", "contenuto del server, lungo oltre un blocco di 32 byte");
                p.Locale("dati/contenuto.bin", "contenuto locale, lungo oltre un blocco di 32 byte ...");
                p.Voce("dati/giusto.bin", "gia' a posto");
                p.Locale("dati/giusto.bin", "gia' a posto");
                p.Voce("config/presente.cfg", "del server", true);
                p.Locale("config/presente.cfg", "mio");
                p.Voce("config/assente.cfg", "del server", true);
                p.Manifest["cartelle"] = new[] { "screenshot" };
                p.Manifest["da_cancellare"] = new[] { "vecchio.bin" };
                p.Locale("vecchio.bin", "di prima");

                Assert.Equal("ready", p.Giro());
                // The exact phase order of a run that has something to download.
                Assert.Equal(new[] { "checking", "verifying", "downloading", "cleaning", "ready" }, p.Stati);
                Assert.True(p.A.Pronto);
                Assert.Equal(new string('a', 100), File.ReadAllText(p.C["dati/mancante.bin"]));
                Assert.Equal("della misura giusta", File.ReadAllText(p.C["dati/taglia.bin"]));
                Assert.Equal("contenuto del server, lungo oltre un blocco di 32 byte", File.ReadAllText(p.C["dati/contenuto.bin"]));
                Assert.Equal("gia' a posto", File.ReadAllText(p.C["dati/giusto.bin"]));
                Assert.Equal("mio", File.ReadAllText(p.C["config/presente.cfg"]));
                Assert.Equal("del server", File.ReadAllText(p.C["config/assente.cfg"]));
                Assert.True(Directory.Exists(p.C["screenshot"]));
                Assert.False(File.Exists(p.C["vecchio.bin"]));
                // Only the four missing or differing files are fetched; giusto.bin and the kept
                // presente.cfg are not. Substring(6, ...) strips /file/ and the query string from
                // each request.
                Assert.Equal(new[] { "config/assente.cfg", "dati/contenuto.bin", "dati/mancante.bin", "dati/taglia.bin" },
                    p.S.Richieste.Where(r => r.StartsWith("/file/")).Select(r => r.Substring(6, r.IndexOf('?') - 6)).OrderBy(r => r));
                Assert.True(File.Exists(p.C["launcher/cache.json"]));
                // manifest.txt stores the creato value of the manifest that was applied.
                Assert.Equal("2026-12-01T10:00:00Z", File.ReadAllText(p.C["launcher/manifest.txt"]));

                // A second run on the now-updated folder finds nothing to fetch.
                Assert.Equal("ready", p.Giro());
                Assert.DoesNotContain("downloading", p.Stati);
            }
        }

        [Theory]
        [InlineData("firma", "firma del manifest non valida")]
        [InlineData("vecchio", "manifest piu' vecchio")]
        [InlineData("fuori", "percorso non ammesso nel manifest: ../x")]
        [InlineData("sha", "manca lo SHA-256 nel manifest: dati/nuovo.bin")]
        [InlineData("impronta", "impronta diversa")]
        [InlineData("tempo", "aggiornamento fallito: System.Threading.Tasks.TaskCanceledException")]
        public void UnManifestRifiutatoNonCambiaNulla(string caso, string motivo)
        {
            using (var p = new Prova())
            {
                p.Voce("dati/giusto.bin", "gia' a posto");
                p.Locale("dati/giusto.bin", "gia' a posto");
                var nuovo = p.Voce("dati/nuovo.bin", "un file nuovo");
                p.Manifest["da_cancellare"] = new[] { "vecchio.bin" };
                p.Locale("vecchio.bin", "di prima");
                string firmati = null;
                // Each case breaks one thing. firma signs other bytes. vecchio stores a date later
                // than creato. fuori adds an entry outside the root. sha drops the SHA-256 of
                // nuovo.bin. impronta serves bytes other than those the hashes describe. tempo
                // leaves the manifest request unanswered, so it ends in TaskCanceledException.
                switch (caso)
                {
                    case "firma": firmati = "altri byte"; break;
                    case "vecchio": p.Locale("launcher/manifest.txt", "2026-12-02T00:00:00Z"); break;
                    case "fuori": p.Voce("../x", "fuori dalla radice"); break;
                    case "sha": nuovo.Remove("s"); break;
                    case "impronta": p.S.Metti("/file/dati/nuovo.bin", "un file falso"); break;
                    case "tempo": p.S.Muto = "/elysium.json"; break;
                }
                // Takes a snapshot of dati/giusto.bin and vecchio.bin, which a rejected run must
                // leave exactly as they are: nothing is downloaded or deleted.
                string prima = p.Gioco();

                Assert.Equal("error", p.Giro(firmati));
                Assert.False(p.A.Pronto);
                Assert.Contains(motivo, File.ReadAllText(p.C["launcher/launcher.log"]));
                Assert.Equal(prima, p.Gioco());
                // The fuori case must not have written x next to the folder.
                Assert.False(File.Exists(Path.Combine(p.C.Percorso, "..", "x")));
                // A mismatching download is requested three times in all before the run gives up.
                if (caso == "impronta") Assert.Equal(3, p.S.Richieste.Count(r => r.StartsWith("/file/dati/nuovo.bin?")));
            }
        }
    }

    public class Xxh64Test
    {
        /// <summary>
        /// Feeds the hash the given piece lengths in order, then the rest of the array, so the
        /// result must not depend on how the input is split.
        /// </summary>
        private static string Di(byte[] b, params int[] pezzi)
        {
            var x = new Xxh64();
            int i = 0;
            foreach (int n in pezzi) { x.Aggiungi(b, i, n); i += n; }
            x.Aggiungi(b, i, b.Length - i);
            return x.Esadecimale();
        }

        [Fact]
        public void ValoriNotiAncheAPezzi()
        {
            byte[] q = Enumerable.Repeat((byte)'q', 1000).ToArray();
            Assert.Equal("ef46db3751d8e999", Di(new byte[0]));
            Assert.Equal("44bc2cf5ad770999", Di(Encoding.ASCII.GetBytes("abc")));
            Assert.Equal("53c289a550b16c0f", Di(q));
            // The pieces add up to 1+30+2+0+45+64+7+33+300 = 482 bytes, including an empty piece.
            // The last 518 bytes go in the final call, and the hash must still equal the one-shot
            // value.
            Assert.Equal("53c289a550b16c0f", Di(q, 1, 30, 2, 0, 45, 64, 7, 33, 300));
        }
    }
}
