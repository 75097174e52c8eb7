// Stand-in for Windows CNG's RSACng, which throws NotImplementedException under Mono. It is built
// into the launcher only off Windows and hands the RSA work to RSACryptoServiceProvider, which is
// sealed and so is wrapped rather than derived from.
namespace System.Security.Cryptography {
    internal sealed class RSACng : RSA {
        private readonly RSACryptoServiceProvider provider = new RSACryptoServiceProvider();

        public override int KeySize {
            get { return provider.KeySize; }
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters) {
            return provider.ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(RSAParameters parameters) {
            provider.ImportParameters(parameters);
        }

        public override bool VerifyData(byte[] data, int offset, int count, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            return provider.VerifyData(data, offset, count, signature, hashAlgorithm, padding);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) provider.Dispose();
            base.Dispose(disposing);
        }
    }
}
