/*
 * Holds the current user's value of each option, together with the chosen language, each read and
 * written through the ApplicationSettingsBase indexer. A setter only changes the value in memory.
 * Save writes every changed value to the user's configuration file, and Reload discards unsaved
 * changes by reading the stored values again. A value never saved reads as its
 * DefaultSettingValue. SetLanguage in the view model writes Culture and saves at once.
 */
using System.Configuration;

namespace WeldeNix.Properties
{
    /// <summary>
    /// The user's settings, saved per user with Save and read again with Reload.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The single instance is wrapped by Synchronized once, when the class is first used, so
        /// the getter below always returns the same object.
        /// </summary>
        private static readonly Settings _default = (Settings) Synchronized(new Settings());

        /// <summary>
        /// The one shared, thread-safe instance.
        /// </summary>
        public static Settings Default
        {
            get { return _default; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsLaunchingOnStartUp
        {
            get { return (bool) this["IsLaunchingOnStartUp"]; }
            // Writing through the indexer raises SettingChanging and PropertyChanged on this
            // object, but nothing reaches the disk before Save.
            set { this["IsLaunchingOnStartUp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsMinimizingToSystemTray
        {
            get { return (bool) this["IsMinimizingToSystemTray"]; }
            set { this["IsMinimizingToSystemTray"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsNotifyingOnExit
        {
            get { return (bool) this["IsNotifyingOnExit"]; }
            set { this["IsNotifyingOnExit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsAskingToChangeDefaultPin
        {
            get { return (bool) this["IsAskingToChangeDefaultPin"]; }
            set { this["IsAskingToChangeDefaultPin"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsShowUserCertificatesOnly
        {
            get { return (bool) this["IsShowUserCertificatesOnly"]; }
            set { this["IsShowUserCertificatesOnly"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsImportRootCertificates
        {
            get { return (bool) this["IsImportRootCertificates"]; }
            set { this["IsImportRootCertificates"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsMiddlewareLogging
        {
            get { return (bool) this["IsMiddlewareLogging"]; }
            set { this["IsMiddlewareLogging"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue(@"%ProgramData%\WeldeNix\Logs")]
        public string MiddlewareLogsPath
        {
            get { return (string) this["MiddlewareLogsPath"]; }
            // The path is stored as given, so a path with %ProgramData% stays in that form.
            set { this["MiddlewareLogsPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ModuleListViewOption
        {
            get { return (int) this["ModuleListViewOption"]; }
            // An int, converted from and back to its text form when loaded and saved.
            set { this["ModuleListViewOption"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("en-US")]
        public string Culture
        {
            // Holds a culture name such as "bg-BG", which SetLanguage takes from culture.Name; the
            // default "en-US" is the name of CultureEnglish in the view model.
            get { return (string) this["Culture"]; }
            set { this["Culture"] = value; }
        }
    }
}
