using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using Prism.Mvvm;

namespace WeldeNix.ViewModel
{
    /// <summary>
    /// One row of the certificate list: the certificate and whether the user selected it.
    /// </summary>
    public class CertificateInfo : BindableBase
    {
        private bool _isCertificateSelected;

        public CertificateInfo(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; private set; }

        public bool IsCertificateSelected
        {
            get { return _isCertificateSelected; }
            set { SetProperty(ref _isCertificateSelected, value); }
        }
    }

    /// <summary>
    /// The certificate rows of one token, found in the matrix by the token's Id.
    /// </summary>
    public class CertificateInfoCollection
    {
        public string Id { get; set; }

        public ObservableCollection<CertificateInfo> CertificateInfoList { get; set; }
    }
}
