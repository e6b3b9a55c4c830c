/*
 * Checks that Configurazione.Leggi keeps the default of each key whose value has the wrong type,
 * and keeps all defaults when the file is not JSON.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Elysium.Tests
{
    public class ConfigurazioneTest
    {
        [Fact]
        public void UnValoreDelTipoSbagliatoTieneIlDefault()
        {
            using (var c = new Cartella())
            {
                // Only patch (with trailing slashes dropped), lingua and sito take effect. The
                // number for nome, the string "false" for a bool and null for gioco each leave the
                // default, and a link of the wrong type reads as an empty string.
                File.WriteAllText(c["launcher.json"], @"{ ""nome"": 5, ""patch"": ""http://127.0.0.1:1/patch//"",
                    ""lingua"": ""en"", ""chiudi_dopo_avvio"": ""false"", ""gioco"": null,
                    ""link"": { ""sito"": ""https://a.example/"", ""forum"": 3 } }");
                var cfg = Configurazione.Leggi(c["launcher.json"]);
                Assert.Equal("Elysium", cfg.nome);
                Assert.Equal("http://127.0.0.1:1/patch", cfg.patch);
                Assert.Equal("en", cfg.lingua);
                Assert.True(cfg.chiudi_dopo_avvio);
                Assert.Equal("metin2client.bin", cfg.gioco);
                Assert.Equal("https://a.example/", cfg.link["sito"]);
                Assert.Equal("", cfg.link["forum"]);
            }
        }

        [Fact]
        public void UnFileCheNonEJsonLasciaIDefaultEScriveNelRegistro()
        {
            using (var c = new Cartella())
            {
                Registro.Percorso = c["launcher.log"];
                File.WriteAllText(c["launcher.json"], "nome = Altro");
                var cfg = Configurazione.Leggi(c["launcher.json"]);
                var base_ = new Configurazione();
                Assert.Equal(new[] { base_.nome, base_.patch, base_.notizie, base_.gioco, base_.opzioni, base_.lingua },
                    new[] { cfg.nome, cfg.patch, cfg.notizie, cfg.gioco, cfg.opzioni, cfg.lingua });
                Assert.Empty(cfg.link);
                // A file that is not JSON leaves exactly one log line.
                Assert.Contains("launcher.json illeggibile", File.ReadAllLines(c["launcher.log"]).Single());
            }
        }
    }
}
