// Controfigura di Microsoft Edge WebView2 (pacchetto Microsoft.Web.WebView2), che c'e' solo
// su Windows. Non disegna nulla: la console fa la pagina. Ogni riga letta dallo standard input
// arriva al launcher come WebMessageReceived; ogni PostWebMessageAsString e' una riga sullo
// standard output. Solo cio' che Finestra chiama.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.WinForms
{
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            // browserExecutableFolder and options are ignored; only the user data folder is
            // created, and the task comes back already complete, where WebView2 starts a browser
            // process.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
        {
            return Task.FromResult(new CoreWebView2Controller());
        }
    }

    public class CoreWebView2Controller
    {
        private readonly CoreWebView2 web = new CoreWebView2();

        public Rectangle Bounds { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; } = 1.0;
        public CoreWebView2 CoreWebView2 { get { return web; } }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string messaggio;

        public CoreWebView2WebMessageReceivedEventArgs(string messaggio)
        {
            this.messaggio = messaggio;
        }

        public string TryGetWebMessageAsString()
        {
            return messaggio;
        }
    }

    public class CoreWebView2
    {
        // Il thread dell'interfaccia, dove i messaggi della pagina vanno consegnati.
        private readonly SynchronizationContext contesto = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly Dictionary<string, string> cartelle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CoreWebView2Settings impostazioni = new CoreWebView2Settings();
        private Thread lettore;

        // Qui nulla solleva questi quattro: sono solo dichiarati.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Settings Settings { get { return impostazioni; } }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            cartelle[hostName] = folderPath;
        }

        /// <summary>
        /// The script is never run; the call only returns a fresh GUID string as the id.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Both navigation events are raised synchronously inside this call, unlike WebView2, which
        /// raises them later. Success here means only that the host was mapped and the file exists,
        /// and the access kind is ignored.
        /// </summary>
        public void Navigate(string uri)
        {
            var inizio = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, inizio);
            if (inizio.Cancel) return;

            var fine = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.HostNameNotResolved };
            Uri u;
            string cartella;
            if (Uri.TryCreate(uri, UriKind.Absolute, out u) && cartelle.TryGetValue(u.Host, out cartella))
            {
                string file = Path.Combine(cartella, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                fine.IsSuccess = File.Exists(file);
                fine.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
            }
            NavigationCompleted?.Invoke(this, fine);
            // Only the first successful navigation starts the standard-input reader thread.
            if (fine.IsSuccess && lettore == null)
            {
                lettore = new Thread(Leggi) { IsBackground = true };
                lettore.Start();
            }
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.Out.WriteLine(webMessageAsString);
            Console.Out.Flush();
        }

        private void Leggi()
        {
            string riga;
            while ((riga = Console.In.ReadLine()) != null)
            {
                string m = riga;
                contesto.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(m)), null);
            }
        }
    }
}
