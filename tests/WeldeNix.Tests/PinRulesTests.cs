/*
 * Checks PasswordAdvisor.CheckStrength against sample PINs and checks how
 * TokenAuthenticationService compares and measures SecureString PINs.
 */
using WeldeNix.Common.Authentication;
using Xunit;

namespace WeldeNix.Tests
{
    /// <summary>
    /// The rules of the change-PIN sub-window: the strength bar and the confirmation check.
    /// </summary>
    public class PinRulesTests
    {
        /// <summary>
        /// "123" and "1234" are both Weak. Lowercase letters with digits at eight characters reach
        /// Fair, an uppercase letter makes Good, and twelve characters with a symbol make Strong.
        /// </summary>
        [Theory]
        [InlineData("", PasswordScore.Blank)]
        [InlineData("123", PasswordScore.Weak)]
        [InlineData("1234", PasswordScore.Weak)]
        [InlineData("abcd1234", PasswordScore.Fair)]
        [InlineData("Abcd1234", PasswordScore.Good)]
        [InlineData("Abcd1234!xyz", PasswordScore.Strong)]
        public void StrengthFollowsLengthAndCharacterKinds(string pin, PasswordScore expected)
        {
            Assert.Equal(expected, PasswordAdvisor.CheckStrength(pin));
        }

        [Fact]
        public void PinsCompareByTheirCharacters()
        {
            var service = new TokenAuthenticationService();
            var prompt = EnteredPin.Of(string.Empty);

            Assert.True(service.AreEqual(prompt.StringToSecureString("1234"), prompt.StringToSecureString("1234")));
            // Same characters in a different order are not equal.
            Assert.False(service.AreEqual(prompt.StringToSecureString("1234"), prompt.StringToSecureString("1243")));
            // A null PIN counts as length 0 rather than throwing.
            Assert.Equal(0, service.GetLength(null));
            Assert.Equal(4, service.GetLength(prompt.StringToSecureString("1234")));
        }
    }
}
