using System;
using System.IO;

namespace Elysium {
  // Un piccolo giornale di bordo: lo si consulta quando un avvio fallisce.
  // Oltre 512 KB il file viene ricominciato da capo.
  internal static class Registro {
    private static readonly object chiave = new object();
    public static string Percorso;

    public static void Scrivi(string riga) {
      if (Percorso == null) {
        return;
      }
      lock (chiave) {
        try {
          // Past 524288 bytes the file is deleted and started over, so it stays near that size
          // plus one line.
          if (File.Exists(Percorso) && new FileInfo(Percorso).Length > 512 * 1024) {
            File.Delete(Percorso);
          }
          File.AppendAllText(Percorso,
              DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + riga + "\r\n");
        } catch {
        }
      }
    }
  }
}
