/*
 * Builds a two-folder chain, three users and the role and parent hooks, and attaches them to the
 * shared generic service. It seeds three rules only when the rule set does not already let staff
 * read documents. Each check then goes through roles and ancestors. The rules are persisted on
 * both paths, so a run that started from saved rules writes them back.
 */
using System;

namespace NSecurity.Example
{
    /// <summary>
    /// Grants folder permissions to users and their role through the XML provider that App.config
    /// names, prints what they may do and saves the rules, so that the next run starts from them.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var documents = new Folder("documents", null);
            var reports = new Folder("reports", documents);
            var read = new Permission("read");
            var write = new Permission("write");
            var alice = new User("alice");
            var bob = new User("bob");
            var staff = new User("staff");

            var acl = AccessControlService<Folder, Permission, User>.Instance;
            // Every user except staff gets staff as its single role; staff itself gets an empty
            // array, so it is never listed as its own role.
            acl.GetRoles = user => user.Name == "staff" ? new User[0] : new[] { staff };
            // Parent is typed ISecurable, so it is cast back to Folder; documents has a null
            // parent, which ends the chain.
            acl.GetAncestor = folder => (Folder)folder.Parent;
            AccessControlService<Folder, Permission, User>.Changed += entry =>
                Console.WriteLine("added: {0} {1} {2} {3}", entry.AccessType, entry.Subject, entry.Verb, entry.Securable);

            // This grant is one of the three seeded below, so finding it is how a run tells that
            // saved rules were loaded.
            if (acl.IsAllowed(documents, read, staff))
            {
                Console.WriteLine("started from the rules saved in acl.xml");
            }
            else
            {
                acl.Allow(documents, read, staff);
                acl.Allow(documents, write, alice);
                acl.Deny(reports, read, bob);
            }

            // Alice has no entry on reports, so her read can come only through staff's grant on
            // the documents ancestor.
            Console.WriteLine("alice may read reports: {0}", acl.IsAllowed(reports, read, alice));
            Console.WriteLine("alice may write reports: {0}", acl.IsAllowed(reports, write, alice));
            Console.WriteLine("bob may read documents: {0}", acl.IsAllowed(documents, read, bob));
            Console.WriteLine("bob may read reports: {0}", acl.IsAllowed(reports, read, bob));
            Console.WriteLine("bob may write documents: {0}", acl.IsAllowed(documents, write, bob));

            acl.Provider.PersistChanges();
            Console.WriteLine("saved the rules to acl.xml");
        }
    }

    public class Folder : ISecurable
    {
        public Folder(string name, Folder parent)
        {
            Name = name;
            Parent = parent;
        }

        public string Name { get; private set; }

        public ISecurable Parent { get; private set; }
    }

    public class Permission : IVerb
    {
        public Permission(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    public class User : ISubject
    {
        public User(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
