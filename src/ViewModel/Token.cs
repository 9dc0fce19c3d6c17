/*
 * Holds the display state of one token: its type, icon, label, reader, certificates, status flags
 * and PIN. Only DisplayName raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Prism.Mvvm;

namespace WeldeNix.ViewModel
{
    public class Token : BindableBase
    {
        private string _displayName;

        public string DisplayName
        {
            get
            {
                return _displayName;

            }
            set
            {
                // Prism's SetProperty stores the value and raises PropertyChanged only when it
                // differs from the current one.
                SetProperty(ref _displayName, value);
            }
        }
        /// <summary>
        /// Plain auto-properties from here on raise no change notification, so a bound view won't
        /// see later edits to them.
        /// </summary>
        public DomainLogicWrapper.ManagedTokenTypes Type { get; set; }
        public ImageSource TypeIcon { get; set; }
        public string Label { get; set; }
        public string ReaderName { get; set; }
        public string Id { get; set; }
        public ObservableCollection<CertificateInfo> CertificateInfoListOnToken { get; set; }
        public List<DomainLogicWrapper.ManagedCertificate> Certificates { get; set; }
        public bool IsLoggedIn { get; set; }
        public bool IsPinChangeNeeded { get; set; }
        public bool IsPresent { get; set; }
        public System.Security.SecureString Pin { get; set; }
    }
}
