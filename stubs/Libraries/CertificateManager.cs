// Replacement of the outside library Lleap.Common.CertificateManager: who signed a file, and whether that signature is trusted.
using System.Security.Cryptography.X509Certificates;
using Lleap.Common.CertificateManager.Models;

namespace Lleap.Common.CertificateManager.Models
{
    public interface ICertificateData
    {
        string Issuer { get; }
        string Subject { get; }
    }
}

namespace Lleap.Common.CertificateManager
{
    public static class CertificateManager
    {
        /// <summary>
        /// The Authenticode signer of a signed file; throws when the file is not signed.
        /// </summary>
        public static ICertificateData GetCertificateData(string filePath)
        {
            var signer = X509Certificate.CreateFromSignedFile(filePath);
            return new CertificateData(signer.Issuer, signer.Subject);
        }

        /// <summary>
        /// True when the file's signer certificate chains to a trusted root.
        /// </summary>
        public static bool IsTrusted(string filePath)
        {
            try
            {
                using (var chain = new X509Chain())
                {
                    return chain.Build(new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)));
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }

        private class CertificateData : ICertificateData
        {
            public CertificateData(string issuer, string subject)
            {
                Issuer = issuer;
                Subject = subject;
            }

            public string Issuer { get; }
            public string Subject { get; }
        }
    }
}
