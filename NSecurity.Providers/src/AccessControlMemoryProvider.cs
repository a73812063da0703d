/*
 * Stores access control entries in an in-memory list that the base provider fills, clears and
 * searches through overridden hooks. InitializeAccessControlEntries must create the list before
 * entries are added, cleared or searched, because those members use it directly. Only list
 * creation is guarded by the lock.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace NSecurity.Providers
{
    public class AccessControlMemoryProvider<TSecurable, TVerb, TSubject> : AccessControlProviderBase<TSecurable, TVerb, TSubject>
        where TSecurable : class
        where TVerb : class
        where TSubject : class
    {
        /// <summary>
        /// Volatile, so the double-checked null test in InitializeAccessControlEntries sees a list
        /// that another thread assigned.
        /// </summary>
        protected volatile List<AccessControlEntry> Entries;
        readonly object Lock = new Object();

        protected override AccessControlEntry AddAccessControlEntry(TSecurable securable, TVerb verb, TSubject subject, AccessType accessType)
        {
            var entry = AccessControlEntry.Create(securable, verb, subject, accessType);

            Entries.Add(entry);
            return entry;
        }

        protected override void ClearAccessControlEntries()
        {
            Entries.Clear();
        }

        protected override IEnumerable<AccessControlEntry> FindAllAccessControlEntries(TSecurable securable, TVerb verb, IEnumerable<TSubject> subjects)
        {
            var foundEntries = new List<AccessControlEntry>();

            foreach (var subject in subjects)
            {
                // Matching compares stored string forms, converting each argument with the entry's
                // ToString helpers; results are appended per subject, so a subject listed twice
                // yields its entries twice.
                var entries = Entries.FindAll(e =>
                    e.Securable.Equals(AccessControlEntry.SecurableToString(securable)) &&
                    e.Verb.Equals(AccessControlEntry.VerbToString(verb)) &&
                    e.Subject.Equals(AccessControlEntry.SubjectToString(subject))
                    );

                foundEntries.AddRange(entries);
            }

            return foundEntries;
        }

        protected override void InitializeAccessControlEntries()
        {
            if (Entries == null)
            {
                lock (Lock)
                {
                    // Checked again inside the lock so two threads that both saw null create only
                    // one list.
                    if (Entries == null)
                    {
                        Entries = new List<AccessControlEntry>();
                    }
                }
            }

            if (Entries == null)
            {
                throw new SecurityException("Unable to initialize access control entry list.");
            }
        }

        /// <summary>
        /// Empty: entries live only in memory, so there is nothing to save or reload.
        /// </summary>
        public override void PersistChanges()
        {
        }

        public override void LoadAccessControl(string entries = null)
        {
        }
    }
}
