using System;
using System.IO;
using Xunit;

// Registro.Percorso e' uno solo per processo: i test non corrono in parallelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elysium.Tests
{
    // Una cartella temporanea che sparisce a fine test.
    internal sealed class Cartella : IDisposable
    {
        public readonly string Percorso = Path.Combine(Path.GetTempPath(), "elysium-" + Guid.NewGuid().ToString("N"));

        public Cartella()
        {
            Directory.CreateDirectory(Percorso);
        }

        public string this[string rel]
        {
            get { return Path.Combine(Percorso, rel); }
        }

        public void Dispose()
        {
            try { Directory.Delete(Percorso, true); } catch { }
        }
    }
}
