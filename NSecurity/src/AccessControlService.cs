using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Configuration;

namespace NSecurity
{
    /// <summary>
    /// NSecurity.AccessControlService
    /// 
    /// Unless an entry explicitly allows access to a securable,
    /// NSecurity treats the request as denied.
    /// 
    /// Access control entries are stored by the default provider
    /// configured in the "nsecurity" configuration section.
    /// </summary>
    public class AccessControlService<TSecurable, TVerb, TSubject> where TSecurable : class where TVerb : class where TSubject : class
    {
        /// <summary>
        /// The lazy Instance getter builds the service under a lock, so concurrent first calls get
        /// the same service.
        /// </summary>
        static AccessControlService<TSecurable, TVerb, TSubject> instance;
        private static readonly object Lock = new object();
        /// <summary>
        /// Loads the configured providers.
        /// </summary>
        public AccessControlService()
        {
            // A section name assigned before the first service is built is kept.
            SectionName = SectionName ?? "nsecurity";
            LoadProviders();
        }


        /// <summary>
        /// Gets an instance of NSecurity, based on the Singleton pattern.
        /// </summary>
        /// <value>The instance.</value>
        public static AccessControlService<TSecurable, TVerb, TSubject> Instance
        {
            get
            {
                lock (Lock)
                {
                    return instance ??
                           (instance = new AccessControlService<TSecurable, TVerb, TSubject>());
                }
            }
        }

        public static event ChangedEventHandler<TSecurable, TVerb, TSubject> Changed;

        #region concrete actions
        /// <summary>
        /// Adds an entry allowing the subject to perform the verb
        /// on the securable.
        /// </summary>
        /// <param name="securable">The securable.</param>
        public void Allow(TSecurable securable, TVerb verb, TSubject subject)
        {
            // Calls go through Instance.Provider, but the provider is static, so any instance
            // gives the same result.
            AccessControlEntry entry = Instance.Provider.AddAccessControlEntry(securable, verb, subject, AccessType.Allow);
            if (Changed != null)
            {
                // Changed is static and shared by all instances with the same type arguments.
                Changed(entry);
            }
        }

        /// <summary>
        /// Clears all ACL entries from the ACL.
        /// </summary>
        public void ClearAccessControlEntries()
        {
            Instance.Provider.ClearAccessControlEntries();
        }

        /// <summary>
        /// Adds an entry denying the subject to perform the verb
        /// on the securable.
        /// </summary>
        /// <param name="securable">The securable.</param>
        public void Deny(TSecurable securable, TVerb verb, TSubject subject)
        {
            AccessControlEntry entry = Instance.Provider.AddAccessControlEntry(securable, verb, subject, AccessType.Deny);
            if (Changed != null)
            {
                Changed(entry);
            }
        }

        /// <summary>
        /// Determines whether entries exist for the request and all of them allow access.
        /// </summary>
        public bool IsAllowed(TSecurable securable, TVerb verb, TSubject subject)
        {
            var aces = GetAccessControlEntries(securable, verb, subject).ToArray();

            // Requires at least one entry and no Deny: with no entries the answer is false, and
            // one Deny among many Allows also gives false.
            return aces.Length != 0 && aces.All(ace => ace.AccessType == AccessType.Allow);
        }

        private IEnumerable<AccessControlEntry> GetAccessControlEntries(TSecurable securable, TVerb verb, TSubject subject)
        {
            // The subject comes first, then its roles, and all are looked up together, so a Deny
            // on a role overrides an Allow on the user.
            var subjects = new List<TSubject> { subject };
            if (GetRoles != null)
            {
                var roles = GetRoles(subject);
                subjects.AddRange(roles);
            }

            return GetAccessControlEntriesInternal(securable, verb, subjects);
        }

        private IEnumerable<AccessControlEntry> GetAccessControlEntriesInternal(TSecurable securable, TVerb verb, IEnumerable<TSubject> subjects)
        {
            var subjectArray = subjects as TSubject[] ?? subjects.ToArray();
            var acl = Instance.Provider.FindAllAccessControlEntries(securable, verb, subjectArray);
            var aclArray = acl as AccessControlEntry[] ?? acl.ToArray();
            // The search climbs to the parent only when nothing at all matched here, so any entry
            // found on a child hides every ancestor entry.
            if (!aclArray.Any() && GetAncestor != null)
            {
                var ancestor = GetAncestor(securable);
                // A null ancestor ends the climb; an ancestor chain that loops never ends.
                if (ancestor != default(TSecurable))
                {
                    acl = GetAccessControlEntriesInternal(ancestor, verb, subjectArray);
                    aclArray = acl as AccessControlEntry[] ?? acl.ToArray();
                }
            }

            return aclArray;
        }
        #endregion 

        static string sectionName;
        private string pathDelimiter;

        public string PathDelimiter
        {
            get { return pathDelimiter; }
            set { pathDelimiter = value; }
        }

        public static string SectionName
        {
            get { return sectionName; }
            set { sectionName = value; }
        }

        #region Provider

        /// <summary>
        /// Unset hooks disable parent fallback and role expansion.
        /// </summary>
        public Func<TSecurable, TSecurable> GetAncestor { protected get; set; }
        public Func<TSubject, IEnumerable<TSubject>> GetRoles { protected get; set; }

        /// <summary>
        /// Volatile so the unlocked null check in LoadProviders sees a fully loaded provider.
        /// </summary>
        static volatile AccessControlProviderBase<TSecurable, TVerb, TSubject> provider;
        static AccessControlProviderCollection<TSecurable, TVerb, TSubject> providers;
        public AccessControlProviderBase<TSecurable, TVerb, TSubject> Provider
        {
            get { return provider; }
        }
        public AccessControlProviderCollection<TSecurable, TVerb, TSubject> Providers
        {
            get { return providers; }
        }

        static void LoadProviders()
        {
            // Avoid claiming lock if providers are already loaded
            if (provider == null)
            {
                lock (Lock)
                {
                    // Do this again to make sure provider is still null
                    if (provider == null)
                    {
                        // A missing section makes this null and the next line throws
                        // NullReferenceException, not ProviderException.
                        var section = (AccessControlServiceSection)ConfigurationManager.GetSection(SectionName);
                        providers = new AccessControlProviderCollection<TSecurable, TVerb, TSubject>();
                        ProvidersHelper.InstantiateProviders(section.Providers, providers, typeof(AccessControlProviderBase<TSecurable, TVerb, TSubject>));


                        // Assigned last, so the double-checked load treats the collection as
                        // complete only after the default is chosen.
                        provider = providers[section.DefaultProvider];
                    }
                }
            }


            // Reached when the default provider name matches no configured provider.
            if (provider == null)
            {
                throw new ProviderException("Unable to load default provider");
            }
        }


        #endregion
    }
}
