/*
 * Builds a settings object whose fields start at built-in fallback values and overwrites them, key
 * by key, from a JSON file. A key is applied only when its JSON value has the expected type, so an
 * absent or wrongly typed key keeps its fallback. A read or parse failure is logged through
 * Registro, and the returned object still holds any values set before the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Elysium {
  // Tutto ciò che cambia senza ricompilare, letto da un file JSON: indirizzi
  // della patch e delle notizie, eseguibili, lingua e link. Se il file manca
  // o non si legge, si ricorre ai valori di ripiego qui sotto.
  internal sealed class Configurazione {
    public string nome = "Elysium";
    public string patch = "https://patch.launcher-server.example";
    public string notizie = "https://api.launcher-server.example/launcher/notizie";
    public string gioco = "metin2client.bin";
    public string opzioni = "config.exe";
    public string lingua = "it";
    public bool chiudi_dopo_avvio = true;
    public Dictionary<string, string> link = new Dictionary<string, string>();

    public static Configurazione Leggi(string percorso) {
      Configurazione c = new Configurazione();
      try {
        if (File.Exists(percorso)) {
          JavaScriptSerializer js = new JavaScriptSerializer();
          Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(
              File.ReadAllText(percorso, Encoding.UTF8));
          object v;
          if (d.TryGetValue("nome", out v) && v is string) c.nome = (string)v;
          if (d.TryGetValue("patch", out v) && v is string)
            c.patch = ((string)v).TrimEnd('/');
          if (d.TryGetValue("notizie", out v) && v is string) c.notizie = (string)v;
          if (d.TryGetValue("gioco", out v) && v is string) c.gioco = (string)v;
          if (d.TryGetValue("opzioni", out v) && v is string) c.opzioni = (string)v;
          if (d.TryGetValue("lingua", out v) && v is string) c.lingua = (string)v;
          // The serializer gives a bool only for JSON true or false, so a string such as "true" is
          // ignored here.
          if (d.TryGetValue("chiudi_dopo_avvio", out v) && v is bool) c.chiudi_dopo_avvio = (bool)v;
          if (d.TryGetValue("link", out v) && v is Dictionary<string, object>) {
            foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v) {
              // Link values that are not strings are stored as empty strings rather than skipped.
              c.link[kv.Key] = kv.Value as string ?? "";
            }
          }
        }
      } catch (Exception e) {
        Registro.Scrivi("launcher.json illeggibile: " + e.Message);
      }
      return c;
    }
  }
}
