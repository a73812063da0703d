/*
 * Configuration section that lists the provider settings and names the default provider, which the
 * service then looks up by that name.
 */
using System.Configuration;

namespace NSecurity
{
    public class AccessControlServiceSection : ConfigurationSection
    {
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get { return (ProviderSettingsCollection)this["providers"]; }
        }

        /// <summary>
        /// If the attribute is omitted, the default is "None", and any value given must be
        /// non-empty.
        /// </summary>
        [ConfigurationProperty("defaultProvider", DefaultValue = "None"), StringValidator(MinLength = 1)]
        public string DefaultProvider
        {
            get { return (string)base["defaultProvider"]; }
            set { base["defaultProvider"] = value; }
        }
    }
}
