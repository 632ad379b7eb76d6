using System;
using System.Security.Cryptography;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    /// <summary>
    /// The public half of the key that licence keys must be signed with. Its private half was never
    /// kept, so no licence key can be made that passes the signature check.
    /// </summary>
    internal static class LicenseSignerPublicKey
    {
        private const string Modulus = "97iMwTsbRrNS/CijzDeYesi17/IL464WX58VcgyARLUONNc+Pe26AGFgTU4BFYvt18xWDjOvwBB46hjXsqual3cphxOYxkkW7dQwtBF4MucZrCtyLz6+W7qjc7Dl0K8eWPyZXU2aT32bfU9Ukf18++fw4xcosegSl7fLVf3nZE8=";

        private const string Exponent = "AQAB";

        public static void PopulateKeyInfo(ref RSAParameters keyInfo)
        {
            keyInfo.Modulus = Convert.FromBase64String(Modulus);
            keyInfo.Exponent = Convert.FromBase64String(Exponent);
        }
    }
}
