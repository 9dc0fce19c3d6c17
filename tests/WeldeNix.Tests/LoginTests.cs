/*
 * Each test builds a one-token folder, opens the first active module and runs LoginCommand with an
 * EnteredPin that answers or throws. The outcome is read from three places:
 * ManagedCertificateManager.isAccessGranted, the retries line in token.ini, and the password the
 * command keeps. The shared "Token folder" collection keeps these xUnit tests from running in
 * parallel, which matters because TokenFolder sets a process-wide environment variable.
 */
using System.IO;
using System.Threading.Tasks;
using DomainLogicWrapper;
using WeldeNix.Common.Authentication;
using Xunit;

namespace WeldeNix.Tests
{
    /// <summary>
    /// The log-in path as the view model's LoginModule joins it: LoginCommand asks the prompt
    /// and TokenAuthenticator logs the module in.
    /// </summary>
    [Collection("Token folder")]
    public class LoginTests
    {
        private static LoginCommand CreateLogin(PasswordPrompt prompt, ManagedModule module)
        {
            return new LoginCommand(prompt, new TokenAuthenticator(ref module));
        }

        private static bool IsLoggedIn(ManagedModule module)
        {
            // Blocks on the task's Result to get the access state synchronously.
            return new ManagedCertificateManager().isAccessGranted(ref module).Result;
        }

        [Fact]
        public async Task RightPinLogsInAndIsKept()
        {
            using (var folder = new TokenFolder("1234", 3))
            {
                var module = folder.OpenModule();
                var login = CreateLogin(EnteredPin.Of("1234"), module);

                await login.Execute();

                Assert.True(IsLoggedIn(module));
                // After a successful log-in the command keeps the entered PIN.
                Assert.Equal("1234", login.GetLoginPassword().ToUnsecureString());
            }
        }

        [Fact]
        public async Task WrongPinReportsTheRetriesLeft()
        {
            using (var folder = new TokenFolder("1234", 3))
            {
                var module = folder.OpenModule();
                var login = CreateLogin(EnteredPin.Of("9999"), module);

                // The token starts with 3 retries, so one wrong PIN leaves 2, in both the
                // exception and the file.
                var exception = await Assert.ThrowsAsync<ManagedModuleWrongPinException>(login.Execute);

                Assert.Equal(2, exception.RetryCount);
                Assert.Contains("retries=2", File.ReadAllText(folder.TokenIni));
                Assert.False(IsLoggedIn(module));
                // A failed log-in keeps no password.
                Assert.Null(login.GetLoginPassword());
            }
        }

        [Fact]
        public async Task CancelledPromptLogsNothingIn()
        {
            using (var folder = new TokenFolder("1234", 3))
            {
                var module = folder.OpenModule();
                // The prompt throws instead of answering, as a cancelled dialog would.
                var login = CreateLogin(new EnteredPin(() => throw new LoginCancelledException()), module);

                await Assert.ThrowsAsync<LoginCancelledException>(login.Execute);

                Assert.False(IsLoggedIn(module));
                // Retries stay at 3 because no PIN ever reached the token.
                Assert.Contains("retries=3", File.ReadAllText(folder.TokenIni));
            }
        }

        [Fact]
        public async Task EmptyEntryIsReportedAsInvalidPinWithThePromptsMessage()
        {
            using (var folder = new TokenFolder("1234", 3))
            {
                var module = folder.OpenModule();
                var login = CreateLogin(new EnteredPin(() => throw new NoPinEnteredException("No PIN")), module);

                // The prompt's NoPinEnteredException comes out as InvalidPinException with the
                // same message.
                var exception = await Assert.ThrowsAsync<InvalidPinException>(login.Execute);

                Assert.Equal("No PIN", exception.Message);
                Assert.False(IsLoggedIn(module));
            }
        }

        /// <summary>
        /// ChangeModuleUserPin hands the PINs to the token as ToByteArray gives them; the next
        /// log-in takes the new PIN.
        /// </summary>
        [Fact]
        public async Task ChangedPinLogsInNextTime()
        {
            using (var folder = new TokenFolder("1234", 3))
            {
                var module = folder.OpenModule();
                await CreateLogin(EnteredPin.Of("1234"), module).Execute();
                var prompt = EnteredPin.Of(string.Empty);
                // ToByteArray turns the SecureString into the byte form that changeUserPin takes.
                var currentPin = prompt.StringToSecureString("1234").ToByteArray();
                var newPin = prompt.StringToSecureString("5678").ToByteArray();

                module.changeUserPin(ref currentPin, ref newPin);
                // The logged-in module is disposed and a fresh one listed, so the second log-in
                // starts from a newly opened module.
                module.Dispose();

                var nextModule = folder.OpenModule();
                await CreateLogin(EnteredPin.Of("5678"), nextModule).Execute();
                Assert.True(IsLoggedIn(nextModule));
            }
        }
    }
}
