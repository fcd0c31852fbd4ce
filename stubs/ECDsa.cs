// Stand-in for System.Security.Cryptography.ECDsa, which Mono lacks (ECDsa.Create() throws there).
// Built into F4Setup off Windows only; it holds just the members Program.VerifyCdnDocument calls and
// verifies for real through BouncyCastle: curve P-256, SHA-256, signature as r then s (IEEE P1363).
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography
{
    sealed class ECDsa : IDisposable
    {
        ECPublicKeyParameters _key;

        public static ECDsa Create()
        {
            return new ECDsa();
        }

        public void ImportParameters(ECParameters parameters)
        {
            var curve = ECNamedCurveTable.GetByName("P-256");
            var q = curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
            _key = new ECPublicKeyParameters(q, new ECDomainParameters(curve));
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256) throw new NotSupportedException(hashAlgorithm.Name);
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(false, _key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public void Dispose()
        {
        }
    }
}
