/*
 * Holds one user-scoped JNLP URL per application, read and written through the indexer by key;
 * each key must equal the property name, because UrlForm builds it from the application id plus
 * "JnlpUrlProduction".
 */
using System.Configuration;

namespace velteren.Properties
{
    /// <summary>
    /// The JNLP URL of each application (EdUrl.GetJnlpUrl), user-scoped so that UrlForm can save them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so several threads can share it.
        /// </summary>
        internal static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("http://localhost/edrewe.jnlp")]
        public string edreweJnlpUrlProduction
        {
            get { return (string)this["edreweJnlpUrlProduction"]; }
            set { this["edreweJnlpUrlProduction"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://localhost/edlohn.jnlp")]
        public string edlohnJnlpUrlProduction
        {
            get { return (string)this["edlohnJnlpUrlProduction"]; }
            set { this["edlohnJnlpUrlProduction"] = value; }
        }
    }
}
