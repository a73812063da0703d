/*
 * Abstract base for access-control stores that plug into the .NET provider model. Initialize reads
 * settings from the configuration collection and then calls InitializeAccessControlEntries, so a
 * derived provider loads its entries after ApplicationName is set. GetValue removes each key as it
 * reads it, so CheckForExtraAttributes can treat any key still left as unrecognized.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;

namespace NSecurity
{
    public abstract class AccessControlProviderBase<TSecurable, TVerb, TSubject> : ProviderBase
        where TSecurable : class where TVerb : class where TSubject : class
    {
        #region Abstract Members
        /// <summary>
        /// Derived classes implement the storage here, and AccessControlService calls these for
        /// Allow, Deny, ClearAccessControlEntries and IsAllowed.
        /// </summary>
        protected internal abstract AccessControlEntry AddAccessControlEntry(TSecurable securable, TVerb verb, TSubject subject, AccessType accessType);
        protected internal abstract void ClearAccessControlEntries();
        protected internal abstract IEnumerable<AccessControlEntry> FindAllAccessControlEntries(
            TSecurable securable, TVerb verb, IEnumerable<TSubject> subject);

        protected abstract void InitializeAccessControlEntries();
        public abstract void PersistChanges();
        public abstract void LoadAccessControl(string entries = null);
        #endregion

        private string _applicationName;

        public virtual string ApplicationName
        {
            get { return _applicationName; }
            set { _applicationName = value; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // A missing name falls back to the concrete type name, because ProviderBase.Initialize
            // rejects a null or empty name.
            if (string.IsNullOrEmpty(name))
            {
                name = GetType().Name;
            }

            base.Initialize(name, config);

            // An absent or empty applicationName becomes "/".
            ApplicationName = GetValue<string>(config, "applicationName",
                                        x => string.IsNullOrEmpty(x) ? "/" : x);

            // This runs last, so derived code can rely on the base state and ApplicationName.
            InitializeAccessControlEntries();

        }

        protected void CheckForExtraAttributes(NameValueCollection config)
        {
            // Throw an exception if unrecognized attributes remain
            if (config.Count > 0)
            {
                // Only the first leftover key is reported, and it counts as leftover only if
                // callers removed every recognized key through GetValue.
                string attribUnrecognized = config.GetKey(0);
                if (!String.IsNullOrEmpty(attribUnrecognized))
                {
                    throw new ProviderException("Unrecognized attribute: " +
                        attribUnrecognized);
                }
            }
        }

        protected T GetValue<T>(NameValueCollection config, string propertyName, Func<string, string> setUp = null)
        {
            var value = config[propertyName];
            // Removing the key keeps it from being reported later by CheckForExtraAttributes.
            config.Remove(propertyName);
            value = setUp != null ? setUp(value) : value;
            // Convert.ChangeType turns "5" into 5 when T is int, and it throws if the value is
            // null and T is a value type.
            return (T)Convert.ChangeType(value, typeof(T));
        }

    }
}
