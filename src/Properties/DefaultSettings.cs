/*
 * Holds the factory value of each option the user can change, read through the
 * ApplicationSettingsBase indexer. As application-scoped settings, their values come from the
 * application's configuration file, falling back to each DefaultSettingValue when the file has
 * none. The properties carry the same names and defaults as the user settings in Settings, except
 * Culture, which has no factory value here. Because there are only getters, nothing here can be
 * changed or saved at run time.
 */
using System.Configuration;

namespace WeldeNix.Properties
{
    /// <summary>
    /// The factory defaults that "Restore defaults" reads. They are application-scoped and
    /// so read-only at run time.
    /// </summary>
    public sealed class DefaultSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance once, when the class is first used, and Default
        /// hands out that wrapper.
        /// </summary>
        private static readonly DefaultSettings _default = (DefaultSettings) Synchronized(new DefaultSettings());

        /// <summary>
        /// The one shared, thread-safe instance.
        /// </summary>
        public static DefaultSettings Default
        {
            get { return _default; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsLaunchingOnStartUp
        {
            // The indexer returns object, which is cast back to the property's type; the settings
            // system converts the text "False" to a bool because the property is declared bool.
            get { return (bool) this["IsLaunchingOnStartUp"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsMinimizingToSystemTray
        {
            get { return (bool) this["IsMinimizingToSystemTray"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsNotifyingOnExit
        {
            get { return (bool) this["IsNotifyingOnExit"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsAskingToChangeDefaultPin
        {
            get { return (bool) this["IsAskingToChangeDefaultPin"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsShowUserCertificatesOnly
        {
            get { return (bool) this["IsShowUserCertificatesOnly"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsImportRootCertificates
        {
            get { return (bool) this["IsImportRootCertificates"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsMiddlewareLogging
        {
            get { return (bool) this["IsMiddlewareLogging"]; }
        }

        /// <summary>
        /// The text is kept as written, with %ProgramData% not expanded by the settings class.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue(@"%ProgramData%\WeldeNix\Logs")]
        public string MiddlewareLogsPath
        {
            get { return (string) this["MiddlewareLogsPath"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public int ModuleListViewOption
        {
            // The default 0 is converted to an int from its text.
            get { return (int) this["ModuleListViewOption"]; }
        }
    }
}
