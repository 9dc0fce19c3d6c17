using System.Linq;

namespace WeldeNix.Common.Authentication
{
    /// <summary>
    /// The strength of a PIN. The number of each value is the strength shown in the view.
    /// </summary>
    public enum PasswordScore
    {
        Blank = 0,
        Weak = 1,
        Fair = 2,
        Good = 3,
        Strong = 4
    }

    public static class PasswordAdvisor
    {
        private const int MinimumPinLength = 4;

        /// <summary>
        /// An empty PIN is Blank and one shorter than four characters is Weak. Otherwise one point
        /// each for a length of 8 and of 12, for letters mixed with digits, for upper- with
        /// lower-case letters and for any other character: up to one point is Weak, two Fair,
        /// three Good and more Strong.
        /// </summary>
        public static PasswordScore CheckStrength(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return PasswordScore.Blank;
            }

            if (password.Length < MinimumPinLength)
            {
                return PasswordScore.Weak;
            }

            var points = 0;
            if (password.Length >= 8) points++;
            if (password.Length >= 12) points++;
            if (password.Any(char.IsLetter) && password.Any(char.IsDigit)) points++;
            if (password.Any(char.IsUpper) && password.Any(char.IsLower)) points++;
            if (password.Any(c => !char.IsLetterOrDigit(c))) points++;

            if (points <= 1) return PasswordScore.Weak;
            if (points == 2) return PasswordScore.Fair;
            if (points == 3) return PasswordScore.Good;
            return PasswordScore.Strong;
        }
    }
}
