// Stand-in for the token middleware and the smart card (a plain stand-in for a device),
// written for this project.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DomainLogicWrapper
{
    /// <summary>
    /// A session on one reader (token folder). The login state belongs to this object;
    /// the token's state lives in the folder's token.ini and certificates/ files.
    /// </summary>
    public class ManagedModule : IDisposable
    {
        /// <summary>
        /// Guards all file access, so worker threads may call any module.
        /// </summary>
        private static readonly object _fileLock = new object();

        private readonly string _folder;
        private SecureString _pin;

        internal ManagedModule(string folder)
        {
            _folder = folder;
        }

        internal bool IsLoggedIn
        {
            get { return _pin != null; }
        }

        private string CertificateFolder
        {
            get { return Path.Combine(_folder, "certificates"); }
        }

        public ManagedTokenInfo getInformation()
        {
            lock (_fileLock)
            {
                OrderedDictionary ini = readIni();
                if (!isCardPresent(ini))
                {
                    return new ManagedTokenInfo { Type = ManagedTokenTypes.Undefined, Label = string.Empty, ReaderName = readerName(ini), SerialNumber = string.Empty };
                }

                ManagedTokenTypes type;
                if (!Enum.TryParse(value(ini, "type"), true, out type) || !Enum.IsDefined(typeof(ManagedTokenTypes), type))
                {
                    type = ManagedTokenTypes.Unknown;
                }
                bool pinChange;
                bool.TryParse(value(ini, "pinchange"), out pinChange);
                return new ManagedTokenInfo
                {
                    Type = type,
                    Label = value(ini, "label"),
                    ReaderName = readerName(ini),
                    SerialNumber = value(ini, "serial"),
                    IsPinChangeNeeded = pinChange
                };
            }
        }

        /// <summary>
        /// Whether a card is in the reader.
        /// </summary>
        public bool hasToken()
        {
            lock (_fileLock)
            {
                return isCardPresent(readIni());
            }
        }

        public string getSerialNumberString()
        {
            return getInformation().SerialNumber;
        }

        public void login(SecureString pin)
        {
            lock (_fileLock)
            {
                OrderedDictionary ini = readCard();
                if (_pin != null)
                {
                    throw new ManagedModuleAlreadyLoggedInException();
                }
                verifyPin(ini, toPlainText(pin));
                writeIni(ini);
                _pin = pin.Copy();
            }
        }

        public void deauthenticate()
        {
            lock (_fileLock)
            {
                if (_pin == null)
                {
                    throw new ManagedModuleNotLoggedInException();
                }
                logout();
            }
        }

        /// <summary>
        /// Checks the current PIN like login does, then stores the new one. The PINs are UTF-8 bytes.
        /// </summary>
        public void changeUserPin(ref byte[] currentPin, ref byte[] newPin)
        {
            lock (_fileLock)
            {
                requireLogin();
                OrderedDictionary ini = readCard();
                verifyPin(ini, Encoding.UTF8.GetString(currentPin));
                string newText = Encoding.UTF8.GetString(newPin);
                ini["pin"] = newText;
                ini["pinchange"] = "false";
                writeIni(ini);

                var kept = new SecureString();
                foreach (char c in newText)
                {
                    kept.AppendChar(c);
                }
                _pin.Dispose();
                _pin = kept;
            }
        }

        public void rename(string label)
        {
            lock (_fileLock)
            {
                requireLogin();
                OrderedDictionary ini = readCard();
                ini["label"] = label;
                writeIni(ini);
            }
        }

        /// <summary>
        /// The token's certificates, ordered by file name.
        /// </summary>
        public List<ManagedCertificate> getCertificateList()
        {
            lock (_fileLock)
            {
                return certificateFiles().Select(file => new ManagedCertificate(File.ReadAllBytes(file))).ToList();
            }
        }

        /// <summary>
        /// A copy of the PIN kept at login, or null when not logged in.
        /// </summary>
        public SecureString getPin()
        {
            lock (_fileLock)
            {
                return _pin == null ? null : _pin.Copy();
            }
        }

        public void Dispose()
        {
            lock (_fileLock)
            {
                logout();
            }
        }

        internal void requireLogin()
        {
            if (!IsLoggedIn)
            {
                throw new ManagedModuleNotLoggedInException();
            }
        }

        /// <summary>
        /// Writes the certificate unless one with the same DER bytes is on the token.
        /// </summary>
        /// <returns>Whether it was written.</returns>
        internal bool storeCertificate(byte[] der)
        {
            lock (_fileLock)
            {
                if (getCertificateList().Any(certificate => certificate.Value.SequenceEqual(der)))
                {
                    return false;
                }
                string thumbprint;
                using (SHA1 sha1 = SHA1.Create())
                {
                    thumbprint = BitConverter.ToString(sha1.ComputeHash(der)).Replace("-", string.Empty);
                }
                Directory.CreateDirectory(CertificateFolder);
                File.WriteAllBytes(Path.Combine(CertificateFolder, thumbprint + ".cer"), der);
                return true;
            }
        }

        internal void removeCertificate(byte[] der)
        {
            lock (_fileLock)
            {
                foreach (string file in certificateFiles())
                {
                    if (File.ReadAllBytes(file).SequenceEqual(der))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        internal static string toPlainText(SecureString secure)
        {
            return secure == null ? null : new NetworkCredential(string.Empty, secure).Password;
        }

        private void logout()
        {
            _pin?.Dispose();
            _pin = null;
        }

        /// <summary>
        /// Compares the PIN with the stored one. A wrong PIN costs one try (written back);
        /// a right one resets the tries in ini, which the caller writes.
        /// </summary>
        private void verifyPin(OrderedDictionary ini, string pin)
        {
            int maxRetries = number(ini, "maxretries", 3);
            int retries = number(ini, "retries", maxRetries);
            if (retries <= 0)
            {
                throw new ManagedModulePinLockedException();
            }
            if (pin != value(ini, "pin"))
            {
                retries--;
                ini["retries"] = retries.ToString(CultureInfo.InvariantCulture);
                writeIni(ini);
                if (retries == 0)
                {
                    throw new ManagedModulePinLockedException();
                }
                throw new ManagedModuleWrongPinException(retries);
            }
            ini["retries"] = maxRetries.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The certificate files ordered by name, throwing when no card is in the reader.
        /// </summary>
        private string[] certificateFiles()
        {
            readCard();
            if (!Directory.Exists(CertificateFolder))
            {
                return new string[0];
            }
            return Directory.GetFiles(CertificateFolder, "*.cer").OrderBy(file => Path.GetFileName(file), StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Reads token.ini, throwing when no card is in the reader.
        /// </summary>
        private OrderedDictionary readCard()
        {
            OrderedDictionary ini = readIni();
            if (!isCardPresent(ini))
            {
                throw new ManagedModuleDeviceProblemException();
            }
            return ini;
        }

        private OrderedDictionary readIni()
        {
            var ini = new OrderedDictionary(StringComparer.Ordinal);
            string path = Path.Combine(_folder, "token.ini");
            if (!File.Exists(path))
            {
                return ini;
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    ini[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return ini;
        }

        private void writeIni(OrderedDictionary ini)
        {
            var lines = new List<string>();
            foreach (DictionaryEntry entry in ini)
            {
                lines.Add(entry.Key + "=" + entry.Value);
            }
            File.WriteAllLines(Path.Combine(_folder, "token.ini"), lines);
        }

        private string readerName(OrderedDictionary ini)
        {
            string name = value(ini, "reader");
            return name.Length > 0 ? name : Path.GetFileName(_folder);
        }

        private static bool isCardPresent(OrderedDictionary ini)
        {
            bool card;
            return bool.TryParse(value(ini, "card"), out card) && card;
        }

        private static string value(OrderedDictionary ini, string key)
        {
            return (string)ini[key] ?? string.Empty;
        }

        private static int number(OrderedDictionary ini, string key, int fallback)
        {
            int result;
            return int.TryParse(value(ini, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }
    }
}
