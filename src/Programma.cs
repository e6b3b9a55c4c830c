/*
 * Runs the launcher window once per session: a named Local mutex marks the first process, while
 * any later one restores and raises the window of each other process with the same executable
 * name, then exits. Given "--attendi <pid>", it first waits for that process, ignoring a bad or
 * vanished id. The first instance enables DPI awareness, TLS 1.2 and 1.3 and visual styles before
 * running Finestra, logging and showing any exception that escapes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Elysium {
  // Punto d'ingresso: singola istanza (un mutex di sessione), DPI corretta,
  // un argomento --attendi che aspetta la chiusura di un processo precedente
  // prima di proseguire.
  internal static class Programma {
    public const string VERSIONE = "1.0.0.0";
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int cmd);

    [STAThread]
    private static void Main(string[] args) {
      if (args.Length == 2 && args[0] == "--attendi") {
        try {
          // The wait is capped at 15000 ms, and after a timeout startup proceeds anyway.
          Process.GetProcessById(int.Parse(args[1])).WaitForExit(15000);
        } catch {
        }
      }
      bool primaIstanza;
      // The mutex stays held until the using block ends, that is, until the window closes.
      using (new Mutex(true, @"Local\ElysiumLauncher", out primaIstanza)) {
        if (!primaIstanza) {
          // Un'altra istanza è già aperta: la si porta davanti e si esce.
          foreach (Process p in Process.GetProcessesByName(
              Path.GetFileNameWithoutExtension(Application.ExecutablePath))) {
            if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero) {
              // Command 9 restores a minimized window.
              ShowWindow(p.MainWindowHandle, 9);
              SetForegroundWindow(p.MainWindowHandle);
            }
          }
          return;
        }
        SetProcessDPIAware();
        System.Net.ServicePointManager.SecurityProtocol =
            System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
          Application.Run(new Finestra());
        } catch (Exception e) {
          Registro.Scrivi("errore fatale: " + e);
          MessageBox.Show(
              "Il launcher di Elysium non riesce ad avviarsi:\n" + e.Message,
              "Elysium", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
    }
  }
}
