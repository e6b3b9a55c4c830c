// Controfigura di CNG (CngKey, ECDsaCng di System.Core), che Mono non implementa: solo cio' che
// Aggiornamento.FirmaValida chiama, cioe' la verifica ECDSA P-256 su SHA-256 con una chiave
// pubblica in formato ECCPUBLICBLOB. Il lavoro lo fa BouncyCastle.
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    public sealed class CngKeyBlobFormat
    {
        public CngKeyBlobFormat(string format)
        {
            Format = format;
        }

        public string Format { get; }

        public static CngKeyBlobFormat EccPublicBlob { get; } = new CngKeyBlobFormat("ECCPUBLICBLOB");
    }

    public sealed class CngAlgorithm
    {
        public CngAlgorithm(string algorithm)
        {
            Algorithm = algorithm;
        }

        public string Algorithm { get; }

        public static CngAlgorithm Sha256 { get; } = new CngAlgorithm("SHA256");
    }

    public sealed class CngKey : IDisposable
    {
        // BCRYPT_ECDSA_PUBLIC_P256_MAGIC, "ECS1".
        private const int MAGIA_P256 = 0x31534345;

        internal readonly ECPublicKeyParameters Pubblica;

        private CngKey(ECPublicKeyParameters pubblica)
        {
            Pubblica = pubblica;
        }

        // Il blob: magia e lunghezza della coordinata (32), poi X e Y.
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            // Only ECCPUBLICBLOB with the P-256 magic and a 72-byte length is accepted here,
            // whereas the CNG CngKey.Import also takes other formats and the P-384 and P-521
            // curves.
            if (format.Format != CngKeyBlobFormat.EccPublicBlob.Format) throw new NotSupportedException(format.Format);
            if (keyBlob.Length != 72 || BitConverter.ToInt32(keyBlob, 0) != MAGIA_P256 || BitConverter.ToInt32(keyBlob, 4) != 32)
                throw new CryptographicException("chiave P-256 non valida");
            var curva = NistNamedCurves.GetByName("P-256");
            var punto = curva.Curve.CreatePoint(new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32));
            try
            {
                return new CngKey(new ECPublicKeyParameters(punto, new ECDomainParameters(curva)));
            }
            catch (ArgumentException e)
            {
                throw new CryptographicException(e.Message);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey chiave;

        public ECDsaCng(CngKey key)
        {
            chiave = key;
        }

        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

        // La firma e' r||s, 32 byte ciascuno (IEEE P1363).
        public bool VerifyData(byte[] data, byte[] signature)
        {
            // In this stub, any hash other than SHA-256 throws NotSupportedException, whereas
            // ECDsaCng also verifies with SHA-384 and SHA-512.
            if (HashAlgorithm.Algorithm != CngAlgorithm.Sha256.Algorithm) throw new NotSupportedException(HashAlgorithm.Algorithm);
            if (signature.Length != 64) return false;
            byte[] impronta;
            using (var sha = SHA256.Create()) impronta = sha.ComputeHash(data);
            var verifica = new ECDsaSigner();
            verifica.Init(false, chiave.Pubblica);
            return verifica.VerifySignature(impronta, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose()
        {
        }
    }
}
