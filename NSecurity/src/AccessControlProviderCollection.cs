using System;
using System.Configuration.Provider;
using System.Linq;

namespace NSecurity
{
    /// <summary>
    /// A ProviderCollection for access control providers.
    /// </summary>
    public class AccessControlProviderCollection<TSecurable, TVerb, TSubject> : ProviderCollection
        where TSecurable : class where TVerb : class where TSubject : class
    {
        /// <summary>
        /// Indexer
        /// </summary>
        /// <param name="name">Pass in a provider name and retrieve an access control provider from the ProviderCollection.
        /// The name is the string name of the provider.</param>
        public AccessControlProviderBase<TSecurable, TVerb, TSubject> this[string name]
        {
            // The cast is safe because Add accepts only AccessControlProviderBase of the same type
            // arguments; an unknown name gives null.
            get { return (AccessControlProviderBase<TSecurable, TVerb, TSubject>)base[name]; }
        }

        /// <summary>
        /// Adds the specified provider to the ProviderCollection.
        /// </summary>
        /// <param name="provider">The provider to add.</param>
        /// <exception cref="ArgumentNullException">The parameter provider is null.</exception>
        /// <exception cref="ArgumentException">The parameter provider is not of type AccessControlProviderBase.</exception>
        public override void Add(ProviderBase provider)
        {
            // Make sure the provider is the correct type before calling base.Add
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            // A provider with different type arguments counts as a different type and is rejected
            // here, not on a later cast.
            if (!(provider is AccessControlProviderBase<TSecurable, TVerb, TSubject>))
            {
                throw new ArgumentException("Invalid provider type", "provider");
            }

            base.Add(provider);
        }
    }

}
