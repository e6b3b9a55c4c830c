/*
 * Runs a borderless launcher window that hosts a local HTML page in WebView2 and talks to it
 * through JSON string messages. The constructor sizes the window for the screen and reads the
 * configuration and any saved language. On Load, Prepara builds WebView2, keeps navigation on the
 * virtual host, injects the bridge script from Ponte and loads the page. The page answers with
 * 'pronto', after which Ricevi sends 'ready', flushes the messages Manda had queued, starts the
 * updater once and fetches the news feed. Later page commands move or close the window, launch
 * programs, open links and switch language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elysium
{
    /// <summary>
    /// La finestra del launcher: senza cornice, ospita la pagina html tramite WebView2.
    /// </summary>
    internal sealed class Finestra : Form
    {
        /// <summary>
        /// Design size of the page in pixels at 96 DPI; the constructor scales it by DPI and zoom.
        /// </summary>
        private const int LARGHEZZA = 1300;
        private const int ALTEZZA = 825;

        private readonly string radice;
        private readonly string cartella;
        private readonly Configurazione cfg;
        private readonly Aggiornamento agg;

        /// <summary>
        /// Null until Prepara finishes, which is why the Resize handler checks it.
        /// </summary>
        private CoreWebView2Controller controllo;
        private CoreWebView2 web;

        private string lingua;
        /// <summary>
        /// Set on the page's 'pronto' message; until then Consegna queues outgoing lines in
        /// inAttesa.
        /// </summary>
        private bool paginaPronta;
        /// <summary>
        /// Fraction of the design size in use, at most 1. It is applied both to the window size and
        /// to the WebView2 zoom so the page still fits.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// Serialized messages waiting for the page. It is touched only on the UI thread, since
        /// Manda moves to that thread first.
        /// </summary>
        private readonly List<string> inAttesa = new List<string>();

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        public Finestra()
        {
            radice = Path.GetDirectoryName(Application.ExecutablePath);
            cartella = Path.Combine(radice, "launcher");
            Directory.CreateDirectory(cartella);
            // The log path is set before the first Scrivi call so the startup line also lands in
            // launcher/launcher.log.
            Registro.Percorso = Path.Combine(cartella, "launcher.log");
            Registro.Scrivi("avvio, versione " + Programma.VERSIONE + ", cartella " + radice);

            cfg = Configurazione.Leggi(Path.Combine(cartella, "launcher.json"));
            // A choice saved in lingua.txt wins over the configured default; LinguaSalvata returns
            // null when there is none.
            lingua = LinguaSalvata() ?? cfg.lingua;
            // The updater gets Manda as its way to report to the page, so its messages go through
            // the same queue.
            agg = new Aggiornamento(radice, cfg, Manda);

            Text = cfg.nome;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(17, 13, 9);

            // La misura segue i DPI dello schermo e si riduce se non entra nell'area di lavoro.
            float scala;
            using (var g = CreateGraphics()) scala = g.DpiX / 96f;
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Example at 96 DPI (scala 1) with a 1366x728 work area: 1366*0.94/1300 is about 0.988
            // and 728*0.94/825 is about 0.830. So zoom is 0.830 and the client area becomes
            // 1078x684. A 1920x1040 area gives ratios above 1, so zoom stays 1.
            zoom = Math.Min(1f, Math.Min(area.Width * 0.94f / (LARGHEZZA * scala), area.Height * 0.94f / (ALTEZZA * scala)));
            ClientSize = new Size((int)(LARGHEZZA * scala * zoom), (int)(ALTEZZA * scala * zoom));
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // WebView2 is created on Load, once the window handle exists, because the controller
            // is bound to Handle.
            Load += async (s, e) => await Prepara();
            Resize += (s, e) => { if (controllo != null) controllo.Bounds = ClientRectangle; };
        }

        private async Task Prepara()
        {
            // UserDataFolder esplicito per non scrivere nella cartella dell'eseguibile. GPU disabilitata.
            string dati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elysium", "Launcher");
            CoreWebView2Environment ambiente;
            try
            {
                // Creation throws when the runtime is missing, which leads to the warning and the
                // window closing.
                ambiente = await CoreWebView2Environment.CreateAsync(null, dati, new CoreWebView2EnvironmentOptions("--disable-gpu"));
            }
            catch (Exception e)
            {
                Registro.Scrivi("WebView2 assente: " + e.Message);
                MessageBox.Show("Per il launcher serve Microsoft Edge WebView2 Runtime.\nLo trovi su https://developer.microsoft.com/microsoft-edge/webview2/",
                    cfg.nome, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            controllo = await ambiente.CreateCoreWebView2ControllerAsync(Handle);
            controllo.Bounds = ClientRectangle;
            controllo.DefaultBackgroundColor = Color.FromArgb(17, 13, 9);
            // The controller zoom matches the shrink applied to ClientSize, so the 1300x825 layout
            // fills the smaller window.
            controllo.ZoomFactor = zoom;

            web = controllo.CoreWebView2;
            web.ProcessFailed += (o, e) => Registro.Scrivi("WebView2 si e' fermato: " + e.ProcessFailedKind);
            web.NavigationCompleted += (o, e) => { if (!e.IsSuccess) Registro.Scrivi("pagina non caricata: " + e.WebErrorStatus); };

            var imp = web.Settings;
            imp.AreDefaultContextMenusEnabled = false;
            imp.AreDevToolsEnabled = false;
            imp.IsZoomControlEnabled = false;
            imp.IsStatusBarEnabled = false;
            imp.AreBrowserAcceleratorKeysEnabled = false;

            // La pagina ha un indirizzo fisso, servito dalla cartella web.
            web.SetVirtualHostNameToFolderMapping("launcher.elysium", Path.Combine(cartella, "web"),
                CoreWebView2HostResourceAccessKind.Allow);

            // A page asking for a new window gets none inside; the address goes to ApriFuori,
            // which opens only http or https.
            web.NewWindowRequested += (o, e) => { e.Handled = true; ApriFuori(e.Uri); };
            // Ogni navigazione fuori dall'indirizzo della pagina viene annullata e aperta nel browser.
            web.NavigationStarting += (o, e) => { if (!e.Uri.StartsWith("https://launcher.elysium/", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; ApriFuori(e.Uri); } };
            // Frames leaving the virtual host are only cancelled, not opened outside.
            web.FrameNavigationStarting += (o, e) => { if (!e.Uri.StartsWith("https://launcher.elysium/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
            // Downloads are always refused.
            web.DownloadStarting += (o, e) => e.Cancel = true;

            web.WebMessageReceived += Ricevi;
            // The bridge script is registered before Navigate so it is already in place when the
            // first document is created.
            await web.AddScriptToExecuteOnDocumentCreatedAsync(Ponte.Script(cfg.link));

            web.Navigate("https://launcher.elysium/index.html");
        }

        private void Ricevi(object o, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            // Messages that are not a JSON object are ignored.
            try { m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.TryGetWebMessageAsString()); }
            catch { return; }

            object v;
            // A missing or non-string cmd becomes null and matches no case.
            string cmd = m.TryGetValue("cmd", out v) ? v as string : null;
            switch (cmd)
            {
                case "pronto":
                    paginaPronta = true;
                    Manda("ready", new Dictionary<string, object> {
                        { "version", Programma.VERSIONE.Substring(0, Programma.VERSIONE.LastIndexOf('.')) },
                        { "name", cfg.nome },
                        { "language", lingua },
                        { "languages", Lingue() }
                    });
                    foreach (string riga in inAttesa) web.PostWebMessageAsString(riga);
                    inAttesa.Clear();
                    // The page sends pronto on every DOMContentLoaded, so a reload repeats this
                    // case. The Avviato check keeps the updater from starting twice, while retry
                    // restarts it on demand.
                    if (!agg.Avviato) agg.Avvia();
                    CaricaNotizie();
                    break;

                case "drag":
                    ReleaseCapture();
                    // The page sends this on a left press over a drag area outside controls. Mouse
                    // capture is released first, then the message goes to this window's own
                    // handle.
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                    break;

                case "minimize":
                    WindowState = FormWindowState.Minimized;
                    break;

                case "close":
                    Close();
                    break;

                case "options":
                    Avvia(cfg.opzioni);
                    break;

                case "play":
                    // Play needs the updater to report Pronto. The window closes only when the
                    // launch succeeded and chiudi_dopo_avvio is set.
                    if (agg.Pronto && Avvia(cfg.gioco) && cfg.chiudi_dopo_avvio) Close();
                    break;

                case "retry":
                    agg.Avvia();
                    break;

                case "link":
                    string chiave = m.TryGetValue("chiave", out v) ? v as string : null;
                    string indirizzo;
                    // Configured keys map to addresses. Any other value is passed on as an
                    // address, and ApriFuori drops it unless it is http or https.
                    if (chiave != null && cfg.link.TryGetValue(chiave, out indirizzo))
                    {
                        ApriFuori(indirizzo);
                    }
                    else if (chiave != null)
                    {
                        // Il footer chiede per indirizzo quando non ha una chiave.
                        ApriFuori(chiave);
                    }
                    break;

                case "lingua":
                    string codice = m.TryGetValue("codice", out v) ? v as string : null;
                    // Only codes with a file in web/lang are accepted; the choice is saved and the
                    // feed is reloaded in that language.
                    if (codice != null && Lingue().Contains(codice))
                    {
                        lingua = codice;
                        SalvaLingua(codice);
                        CaricaNotizie();
                    }
                    break;
            }
        }

        /// <summary>Invia un messaggio alla pagina; finche' non ha risposto al segnale di pronto, li accodo.</summary>
        private void Manda(string evento, object dati)
        {
            // Each line is an object such as {ev: 'feed', data: ...}, which the bridge script
            // parses and hands to the listeners for ev.
            string riga = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "ev", evento }, { "data", dati } });
            // Callers off the UI thread, such as the updater callback, are moved onto it before
            // touching web or the queue.
            if (InvokeRequired) { BeginInvoke((Action)(() => Consegna(riga))); return; }
            Consegna(riga);
        }

        private void Consegna(string riga)
        {
            // Until WebView2 exists and the page has said pronto, lines wait in inAttesa. Errors
            // while posting are swallowed.
            if (web == null || !paginaPronta) { inAttesa.Add(riga); return; }
            try { web.PostWebMessageAsString(riga); } catch { }
        }

        /// <summary>
        /// Il feed e l'aggiornamento sono indipendenti: se il sito non risponde il gioco si installa e si avvia lo stesso.
        /// La richiesta porta il codice della lingua.
        /// </summary>
        private async void CaricaNotizie()
        {
            // No feed address configured means no request.
            if (string.IsNullOrEmpty(cfg.notizie)) return;
            // Network errors, the 8 second timeout and bad JSON are only logged, since the method
            // is async void and nothing awaits it.
            try
            {
                using (var c = new HttpClient())
                {
                    c.Timeout = TimeSpan.FromSeconds(8);
                    c.DefaultRequestHeaders.UserAgent.ParseAdd("Elysium/" + Programma.VERSIONE);
                    // The language becomes a query parameter: feed turns into feed?lang=it, and
                    // feed?x=1 into feed?x=1&lang=it.
                    string url = cfg.notizie + (cfg.notizie.Contains("?") ? "&" : "?") + "lang=" + Uri.EscapeDataString(lingua);
                    // The language is captured before the await so a switch made during the
                    // request can be detected afterwards.
                    string chiesta = lingua;
                    string testo = await c.GetStringAsync(url);
                    // A late answer for a language no longer chosen is dropped.
                    if (chiesta == lingua) Manda("feed", new JavaScriptSerializer().DeserializeObject(testo));
                }
            }
            catch (Exception e) { Registro.Scrivi("notizie: " + e.Message); }
        }

        /// <summary>
        /// Starts a file next to the executable, with that folder as the working directory. Returns
        /// false if the file is missing or the start throws; the play case uses this to decide
        /// whether to close.
        /// </summary>
        private bool Avvia(string nome)
        {
            string eseguibile = Path.Combine(radice, nome);
            if (!File.Exists(eseguibile)) { Registro.Scrivi("manca " + nome); return false; }
            try
            {
                // I file .bin si avviano direttamente, senza passare dalla shell.
                bool gioco = eseguibile.EndsWith(".bin", StringComparison.OrdinalIgnoreCase);
                Process.Start(new ProcessStartInfo(eseguibile) { WorkingDirectory = radice, UseShellExecute = !gioco });
                Registro.Scrivi("avviato " + nome);
                return true;
            }
            catch (Exception e)
            {
                Registro.Scrivi("avvio di " + nome + " fallito: " + e.Message);
                return false;
            }
        }

        private static void ApriFuori(string url)
        {
            // Only absolute http or https addresses reach the shell; empty values and other
            // schemes are dropped silently.
            if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>Le lingue disponibili sono i file in web/lang; senza elenco offro solo quella di default.</summary>
        private List<string> Lingue()
        {
            var l = new List<string>();
            // Files en.json and it.json give en and it. A missing folder is swallowed and leads to
            // the cfg.lingua fallback below.
            try { foreach (string f in Directory.GetFiles(Path.Combine(cartella, "web", "lang"), "*.json")) l.Add(Path.GetFileNameWithoutExtension(f)); }
            catch { }
            if (l.Count == 0) l.Add(cfg.lingua);
            // Ordinal sorting gives the page the same order on every call.
            l.Sort(StringComparer.Ordinal);
            return l;
        }

        private string LinguaSalvata()
        {
            try
            {
                string p = Path.Combine(cartella, "lingua.txt");
                // The text is trimmed, so a trailing newline in the file does not end up in the
                // code.
                return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
            }
            catch { return null; }
        }

        private void SalvaLingua(string codice)
        {
            // Write failures are ignored; the choice then lasts only for this session.
            try { File.WriteAllText(Path.Combine(cartella, "lingua.txt"), codice); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Runs on every close path: from the page, after play, or when WebView2 is missing.
            agg.Ferma();
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Il legame tra quello che succede qui e quello che succede nella pagina.
    /// </summary>
    internal static class Ponte
    {
        /// <summary>
        /// Builds the script injected into every document. It exposes window.Patcher with on, play,
        /// retry and setLanguage, and keeps the last payload per event in ultimi so a later on()
        /// call is fed at once. Left presses on data-patcher-drag areas become drag, and clicks on
        /// data-patcher elements become the command named by that attribute. Clicks on
        /// data-patcher-link or http links become link, and pronto is sent on DOMContentLoaded. The
        /// click listener runs in the capture phase, before the page's own handlers.
        /// </summary>
        public static string Script(Dictionary<string, string> link)
        {
            // The links dictionary is serialized to JSON and pasted into the script as an object
            // literal for window.ELYSIUM_LINKS.
            string scelteJson = new JavaScriptSerializer().Serialize(link);

            return @"(function () {
  var ascolta = {}, ultimi = {}, attese = [];
  function manda(o) { window.chrome.webview.postMessage(JSON.stringify(o)); }
  window.ELYSIUM_LOCAL = false;
  window.ELYSIUM_LINKS = " + scelteJson + @";
  window.Patcher = {
    on: function (ev, cb) { (ascolta[ev] = ascolta[ev] || []).push(cb); if (ev in ultimi) cb(ultimi[ev]); },
    play: function () { manda({ cmd: 'play' }); },
    retry: function () { manda({ cmd: 'retry' }); },
    setLanguage: function (codice) { manda({ cmd: 'lingua', codice: codice }); return Promise.resolve(); }
  };
  window.chrome.webview.addEventListener('message', function (e) {
    var m; try { m = JSON.parse(e.data); } catch (x) { return; }
    ultimi[m.ev] = m.data;
    (ascolta[m.ev] || []).forEach(function (cb) { try { cb(m.data); } catch (x) {} });
  });
  document.addEventListener('mousedown', function (e) {
    if (e.button !== 0) return;
    var t = e.target;
    if (t.closest('[data-no-drag], button, a, input, select, [data-patcher]')) return;
    if (t.closest('[data-patcher-drag]')) { e.preventDefault(); manda({ cmd: 'drag' }); }
  });
  document.addEventListener('click', function (e) {
    var b = e.target.closest('[data-patcher]');
    if (b) { e.preventDefault(); manda({ cmd: b.getAttribute('data-patcher') }); return; }
    var a = e.target.closest('[data-patcher-link], a[href^=""http""]');
    if (a) { e.preventDefault(); manda({ cmd: 'link', chiave: a.getAttribute('data-patcher-link') || a.getAttribute('href') }); }
  }, true);
  document.addEventListener('DOMContentLoaded', function () { manda({ cmd: 'pronto' }); });
})();";
        }
    }

    /// <summary>I campi di un elemento di elysium.json, con le chiavi del manifest.</summary>
    internal sealed class VoceManifest
    {
        public string p, h, s;
        public long b;
        public bool m;
    }
}
