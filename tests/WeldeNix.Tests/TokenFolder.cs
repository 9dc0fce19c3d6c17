using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using DomainLogicWrapper;
using WeldeNix;

namespace WeldeNix.Tests
{
    /// <summary>
    /// A stand-in reader with one token in a temporary folder, named by WELDENIX_TOKENS while
    /// the test runs.
    /// </summary>
    public sealed class TokenFolder : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "weldenix-" + Guid.NewGuid().ToString("N"));

        public TokenFolder(string pin, int retries)
        {
            Directory.CreateDirectory(Path.Combine(_root, "reader1"));
            File.WriteAllText(TokenIni, $"reader=Reader 1\ncard=true\nlabel=Token\nserial=0001\ntype=Valid\npin={pin}\nretries={retries}\nmaxretries=3\npinchange=false\n");
            Environment.SetEnvironmentVariable("WELDENIX_TOKENS", _root);
        }

        public string TokenIni
        {
            get { return Path.Combine(_root, "reader1", "token.ini"); }
        }

        public ManagedModule OpenModule()
        {
            return new ManagedModuleManager().listActiveModules()[0];
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WELDENIX_TOKENS", null);
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// A PIN prompt that answers with a fixed entry, or fails as the real dialog does.
    /// </summary>
    public class EnteredPin : PasswordPrompt
    {
        private readonly Func<SecureString> _answer;

        public EnteredPin(Func<SecureString> answer)
        {
            _answer = answer;
        }

        public static EnteredPin Of(string pin)
        {
            return new EnteredPin(() => new EnteredPin(null).StringToSecureString(pin));
        }

        public override Task<SecureString> RetrieveLoginPassword()
        {
            return Task.FromResult(_answer());
        }
    }
}
