/*
 * Checks license signatures against an RSA public key built into the program. It returns false
 * instead of throwing when either input is null or empty.
 */
namespace Renridor.ServiceDesk.HelpDesk.Authorization {
    using System.Security.Cryptography;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

    /// <summary>
    /// Verifies cryptographic signatures that were made with our 
    /// private key.
    /// </summary>
    [Component]
    public class LicenseCryptographicSignatureVerifier {

        public virtual bool IsValidSignatureForData(byte[] signature, byte[] signedData) {
            if (signature == null || signature.Length == 0 || signedData == null || signedData.Length == 0) {
                return false;
            }

            // The provider keeps its key container in the machine key store, not the current
            // user's profile.
            var engine = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore });
            engine.ImportParameters(KeyInfo);

            // The signature is checked over an MD5 digest of the data, so only signatures made
            // over MD5 hashes verify.
            return engine.VerifyData(signedData, new MD5CryptoServiceProvider(), signature);
        }

        /// <summary>
        /// A new parameter set is built and filled from LicenseSignerPublicKey on every read.
        /// </summary>
        private RSAParameters KeyInfo {
            get {
                var keyInfo = new RSAParameters();
                LicenseSignerPublicKey.PopulateKeyInfo(ref keyInfo);
                return keyInfo;
            }
        }
    }
}
