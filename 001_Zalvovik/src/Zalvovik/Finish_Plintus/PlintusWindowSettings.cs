/*
 * Keeps the dialog's last location and size as per-user application settings behind one shared
 * synchronized instance. Both start at "0, 0", which the window treats as nothing saved. Changes
 * are written to disk only when Save is called.
 */
using System.Drawing;

namespace Zalvovik.Finish_Plintus
{
    internal sealed class PlintusWindowSettings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so access from more than one thread is serialized.
        /// </summary>
        private static PlintusWindowSettings defaultInstance = ((PlintusWindowSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new PlintusWindowSettings())));

        public static PlintusWindowSettings Default {
            get {
                return defaultInstance;
            }
        }

        /// <summary>
        /// User scope lets each user's value be changed at run time; the default string is parsed
        /// into the Point (0, 0).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point FormLocation {
            get {
                // The indexer key must match the property name, because the settings base class
                // registers each setting under its property name.
                return ((global::System.Drawing.Point)(this["FormLocation"]));
            }
            set {
                this["FormLocation"] = value;
            }
        }
        
        /// <summary>
        /// Same per-user setup as FormLocation; the default "0, 0" gives a zero size, which the
        /// window skips so the XAML size is kept.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Size FormSize {
            get {
                return ((global::System.Drawing.Size)(this["FormSize"]));
            }
            set {
                this["FormSize"] = value;
            }
        }
    }
}
