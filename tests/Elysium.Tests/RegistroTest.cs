/*
 * Checks the log's size limit: a write to a file of exactly 512 KiB still appends, and the next
 * write, once the file is over that size, starts the file over with only the new line.
 */
using System.IO;
using Xunit;

namespace Elysium.Tests
{
    public class RegistroTest
    {
        [Fact]
        public void OltreMezzoMegaRicominciaConLaRigaNuova()
        {
            using (var c = new Cartella())
            {
                Registro.Percorso = c["launcher.log"];
                File.WriteAllText(Registro.Percorso, new string('x', 512 * 1024));
                Registro.Scrivi("al limite");
                long alLimite = new FileInfo(Registro.Percorso).Length;
                Assert.True(alLimite > 512 * 1024);

                Registro.Scrivi("da capo");
                string[] righe = File.ReadAllLines(Registro.Percorso);
                Assert.Single(righe);
                Assert.EndsWith(" da capo", righe[0]);
            }
        }
    }
}
