using System;
using System.IO;

namespace Elysium
{
    internal sealed class Xxh64 {

        /// <summary>
        /// All arithmetic in this class wraps modulo 2^64. The constructor needs explicit unchecked
        /// because constant expressions that overflow are compile-time errors.
        /// </summary>
        private const ulong P1 = 11400714785074694791UL;
        private const ulong P2 = 14029467366897019727UL;
        private const ulong P3 =  1609587929392839161UL;
        private const ulong P4 =  9650029242287828579UL;
        private const ulong P5 =  2870177450012600261UL;

        /// <summary>
        /// Four independent lanes, each fed one 8-byte word from every full 32-byte block.
        /// </summary>
        private ulong v1, v2, v3, v4;
        /// <summary>
        /// Counts every byte passed to Aggiungi, including bytes still waiting in resto, so Valore
        /// can mix in the total length.
        /// </summary>
        private ulong totale;
        /// <summary>
        /// Number of leading bytes of resto that are valid. It stays below 32 between calls.
        /// </summary>
        private int nResto;
        private readonly byte[] resto = new byte[32];

        public Xxh64 () {
            v1 = unchecked(P1 + P2);
            v2 = P2;
            v3 = 0UL;
            v4 = unchecked(0UL - P1);
        }

        
        private static ulong Ruota (ulong x, int r) {
            return (x << r) | (x >> (64 - r));
        }

        private static ulong Giro (ulong acc, ulong dato) {
            acc = acc + dato * P2;
            acc = Ruota(acc, 31);
            return acc * P1;
        }

        private static ulong Unisci (ulong acc, ulong v) {
            acc = acc ^ Giro(0, v);
            return acc * P1 + P4;
        }

        /// <summary>
        /// Words are read with BitConverter, which uses the machine's byte order.
        /// </summary>
        private void Blocco (byte[] b, int i) {
            v1 = Giro(v1, BitConverter.ToUInt64(b, i));
            v2 = Giro(v2, BitConverter.ToUInt64(b, i + 8));
            v3 = Giro(v3, BitConverter.ToUInt64(b, i + 16));
            v4 = Giro(v4, BitConverter.ToUInt64(b, i + 24));
        }

        
        public void Aggiungi (byte[] dati, int inizio, int quanti) {
            totale += (ulong)quanti;

            // Strictly less than 32, so input that exactly completes a block goes on to be
            // consumed. For example, with 20 pending bytes and 50 new ones, 12 complete the
            // pending block, one more block of 32 is consumed, and 6 remain.
            if (nResto + quanti < 32) {
                // non basta: accodo al resto
                Buffer.BlockCopy(dati, inizio, resto, nResto, quanti);
                nResto += quanti;
                return;
            }

            // riempio il blocco pendente e lo consumo
            if (nResto > 0) {
                int daPrendere = 32 - nResto;
                Buffer.BlockCopy(dati, inizio, resto, nResto, daPrendere);
                Blocco(resto, 0);
                inizio   += daPrendere;
                quanti   -= daPrendere;
                nResto = 0;
            }

            // blocchi interi
            while (quanti >= 32) {
                Blocco(dati, inizio);
                inizio += 32;
                quanti -= 32;
            }

            // il resto
            if (quanti > 0) {
                Buffer.BlockCopy(dati, inizio, resto, 0, quanti);
                nResto = quanti;
            }
        }


        /// <summary>
        /// Reads state without changing it, so it can be called at any time and Aggiungi can
        /// continue afterwards.
        /// </summary>
        public ulong Valore () {
            ulong h;
           
            // hash dello stato accumulato
            if (totale >= 32) {
                h = Ruota(v1,  1) + Ruota(v2, 7)
                  + Ruota(v3, 12) + Ruota(v4, 18);
                h = Unisci(h, v1);
                h = Unisci(h, v2);
                h = Unisci(h, v3);
                h = Unisci(h, v4);
            } else {
                h = P5;
            }

            h += totale;

            // i byte del resto, da 8 in 8, poi 4 alla volta, poi uno a uno
            int i = 0;
            // For 13 pending bytes: one 8-byte word, then one 4-byte word at offset 8, then the
            // single byte at offset 12.
            while (i + 8 <= nResto) {
                h ^= Giro(0, BitConverter.ToUInt64(resto, i));
                h = Ruota(h, 27) * P1 + P4;
                i += 8;
            }
            if (i + 4 <= nResto) {
                h ^= BitConverter.ToUInt32(resto, i) * P1;
                h = Ruota(h, 23) * P2 + P3;
                i += 4;
            }
            while (i < nResto) {
                h ^= resto[i] * P5;
                h = Ruota(h, 11) * P1;
                i++;
            }

            // coda: ultimo mescolamento
            h ^= h >> 33;
            h *= P2;
            h ^= h >> 29;
            h *= P3;
            h ^= h >> 32;

            return h;
        }

        
        public string Esadecimale () {
            // Always 16 lowercase hex digits, zero-padded.
            return Valore().ToString("x16");
        }

        
        /// <summary>
        /// Reads in 1 MiB chunks. letti receives each chunk's size, not a running total, and is
        /// never called for an empty file.
        /// </summary>
        public static string DiFile (string percorso, Action<long> letti) {
            var h = new Xxh64();
            var b = new byte[1048576];
            using (var flusso = new FileStream(percorso, FileMode.Open, FileAccess.Read,
                                               FileShare.Read, 65536)) {
                int n;
                while ((n = flusso.Read(b, 0, b.Length)) > 0) {
                    h.Aggiungi(b, 0, n);
                    if (letti != null) letti(n);
                }
            }
            return h.Esadecimale();
        }
    }
}
