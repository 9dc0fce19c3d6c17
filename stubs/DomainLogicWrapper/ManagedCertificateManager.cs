// Stand-in for the token middleware and the smart card (a plain stand-in for a device),
// written for this project.

using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DomainLogicWrapper
{
    /// <summary>
    /// Imports certificates to and deletes them from a token.
    /// </summary>
    public class ManagedCertificateManager
    {
        /// <summary>
        /// Stores the certificates of a .cer file (DER or PEM) or, with bit value 2 of importOption,
        /// of a PKCS#7 bundle. CA certificates are stored only with bit value 1.
        /// </summary>
        /// <returns>The certificates that were not on the token yet.</returns>
        public ManagedCertificate[] addCertificate(ref ManagedModule module, ref byte[] certificateRawData, byte importOption)
        {
            module.requireLogin();
            // One Import call reads a single certificate as well as a PKCS#7 bundle.
            var collection = new X509Certificate2Collection();
            collection.Import(certificateRawData);
            return store(module, collection, (importOption & 1) != 0);
        }

        /// <summary>
        /// Stores the certificates of a PKCS#12 file opened with the password.
        /// </summary>
        /// <returns>The certificates that were not on the token yet.</returns>
        public ManagedCertificate[] addCertificate(ref ManagedModule module, ref byte[] certificateRawData, ref SecureString password, bool isImportRootCertificates)
        {
            module.requireLogin();
            var collection = new X509Certificate2Collection();
            collection.Import(certificateRawData, ManagedModule.toPlainText(password), X509KeyStorageFlags.Exportable);
            return store(module, collection, isImportRootCertificates);
        }

        public byte[] readCertificateFile(string fileName, ref SecureString pin)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// Whether the module is logged in.
        /// </summary>
        public Task<bool> isAccessGranted(ref ManagedModule module)
        {
            return Task.FromResult(module.IsLoggedIn);
        }

        /// <summary>
        /// Removes the certificate with the same DER bytes from the token.
        /// </summary>
        public void deleteCertificate(ref ManagedModule module, ManagedCertificate certificate)
        {
            module.requireLogin();
            module.removeCertificate(certificate.Value);
        }

        private static ManagedCertificate[] store(ManagedModule module, X509Certificate2Collection collection, bool includeCa)
        {
            var added = new List<ManagedCertificate>();
            foreach (X509Certificate2 certificate in collection)
            {
                if (!includeCa && isCa(certificate))
                {
                    continue;
                }
                if (module.storeCertificate(certificate.RawData))
                {
                    added.Add(new ManagedCertificate(certificate.RawData));
                }
            }
            return added.ToArray();
        }

        private static bool isCa(X509Certificate2 certificate)
        {
            X509Extension extension = certificate.Extensions["2.5.29.19"];
            return extension != null && new X509BasicConstraintsExtension(extension, extension.Critical).CertificateAuthority;
        }
    }
}
