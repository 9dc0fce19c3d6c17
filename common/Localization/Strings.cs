using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace WeldeNix.Localization
{
    /// <summary>
    /// The user interface strings, Strings.resx and its translations. The view binds its texts
    /// through Instance ({Binding [Key], Source={x:Static loc:Strings.Instance}}); setting Culture
    /// makes every such binding read its text again in the new language.
    /// </summary>
    public class Strings : INotifyPropertyChanged
    {
        public static readonly ResourceManager ResourceManager =
            new ResourceManager("WeldeNix.Localization.Strings", typeof(Strings).Assembly);

        public static readonly Strings Instance = new Strings();

        private CultureInfo _culture;

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string key]
        {
            get { return ResourceManager.GetString(key, _culture); }
        }

        public CultureInfo Culture
        {
            get { return _culture; }
            set
            {
                _culture = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
    }
}
