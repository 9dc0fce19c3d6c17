/*
 * Reads each culture's own resource set from Strings.ResourceManager and compares every
 * translation with the invariant-culture set. Then switches Strings.Instance.Culture and checks
 * three things: the change notifications it raises, the text it returns, and that a prompt set to
 * the same culture gives the same text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WeldeNix.Localization;
using Xunit;

namespace WeldeNix.Tests
{
    /// <summary>
    /// The five UI languages: every translation holds every English key with its placeholders,
    /// and a language switch reaches the view's texts and the prompts' texts.
    /// </summary>
    public class LanguageTests
    {
        /// <summary>
        /// tryParents is false, so only the culture's own resources come back and a key missing
        /// from a translation is not filled in from English. The cast to string throws if any
        /// resource value is not a string.
        /// </summary>
        private static Dictionary<string, string> ReadStrings(CultureInfo culture)
        {
            return Strings.ResourceManager.GetResourceSet(culture, true, false)
                .Cast<DictionaryEntry>()
                .ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value);
        }

        [Theory]
        [InlineData("bg")]
        [InlineData("es")]
        [InlineData("cs")]
        [InlineData("pt-BR")]
        public void EveryLanguageHoldsEveryKeyWithItsPlaceholders(string cultureName)
        {
            var english = ReadStrings(CultureInfo.InvariantCulture);
            var translated = ReadStrings(new CultureInfo(cultureName));

            // Both key lists are sorted first, so file order does not matter, but any extra or
            // missing key fails the test.
            Assert.Equal(english.Keys.OrderBy(key => key), translated.Keys.OrderBy(key => key));
            foreach (var entry in english)
            {
                // Only the count of single-digit placeholders such as {0} is compared, so "{0} of
                // {1}" needs exactly two placeholders in the translation as well.
                Assert.Equal(Regex.Matches(entry.Value, @"\{\d\}").Count, Regex.Matches(translated[entry.Key], @"\{\d\}").Count);
            }
        }

        [Fact]
        public void SwitchingTheCultureChangesTheTexts()
        {
            var changed = new List<string>();
            // Records the name of every property change that Strings.Instance raises from here on.
            Strings.Instance.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            var prompt = EnteredPin.Of(string.Empty);
            // The prompt gets its culture before the switch, so its text below comes from its own
            // Culture setting and not from Strings.Instance.
            prompt.Culture = new CultureInfo("es-ES");

            Strings.Instance.Culture = new CultureInfo("en-US");
            var english = Strings.Instance["Text_Login"];
            Strings.Instance.Culture = new CultureInfo("es-ES");

            // One "Item[]" notification per Culture assignment, the indexer name that tells
            // bindings to re-read every indexed text.
            Assert.Equal(new[] { "Item[]", "Item[]" }, changed);
            Assert.Equal("Log-in", english);
            Assert.NotEqual(english, Strings.Instance["Text_Login"]);
            Assert.Equal(Strings.Instance["Text_Login"], prompt.GetResourceString("Text_Login"));
        }
    }
}
