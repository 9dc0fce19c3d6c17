/*
 * Turns a certificate file extension into a CertificateType by reflection. GetType(string) finds a
 * private instance method whose name equals the extension and invokes it, and each such method
 * returns one enum value. The name must match exactly, as in "PFX" or "P7B"; with any other string
 * GetMethod returns null and the Invoke call throws.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace WeldeNix.ViewModel
{
    public class Certificate
    {
        public WeldeNixViewModel.CertificateType GetType(string extension)
        {
            // The parameterless this.GetType() used here is object.GetType(), not this overload.
            // NonPublic with Instance limits the lookup to the private methods below.
            MethodInfo method = this.GetType().GetMethod(extension, BindingFlags.Instance | BindingFlags.NonPublic);
            return (WeldeNixViewModel.CertificateType)method.Invoke(this, new object[] { });
        }

        private WeldeNixViewModel.CertificateType CER()
        {
            return WeldeNixViewModel.CertificateType.Cer;
        }

        private WeldeNixViewModel.CertificateType PFX()
        {
            return WeldeNixViewModel.CertificateType.Pfx;
        }

        private WeldeNixViewModel.CertificateType P12()
        {
            return WeldeNixViewModel.CertificateType.P12;
        }

        private WeldeNixViewModel.CertificateType P7C()
        {
            return WeldeNixViewModel.CertificateType.P7C;
        }

        private WeldeNixViewModel.CertificateType P7B()
        {
            return WeldeNixViewModel.CertificateType.P7B;
        }
    }
}
