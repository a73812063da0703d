/*
 * Tests the generic service through its static Instance: provider configuration, allow, deny and
 * clear, name matching, the role and ancestor hooks, the Changed event and both providers. A test
 * that needs a fresh start from App.config or another default provider runs in a new application
 * domain through InDomain. InDomain copies the config with the default swapped and reads back the
 * boolean that Answer stored there. The constructor resets entries and hooks, because xunit builds
 * a new instance for each test.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NSecurity.Providers;
using Xunit;

namespace NSecurity.Tests
{
    /// <summary>
    /// The service, its provider and its Changed event are static, so every test lives in this one
    /// class, which xunit never runs in parallel, and starts from an empty rule set.
    /// </summary>
    public class AccessControlServiceTests
    {
        /// <summary>
        /// Root, Child and GrandChild form a three-level parent chain for the ancestor test;
        /// entries match by these names.
        /// </summary>
        static readonly Securable Root = new Securable("root");
        static readonly Securable Child = new Securable("child", Root);
        static readonly Securable GrandChild = new Securable("grandchild", Child);
        static readonly Verb Read = new Verb("read");
        static readonly Subject Alice = new Subject("alice");
        static readonly Subject Admins = new Subject("admins");

        /// <summary>
        /// Static fields are per application domain, so inside InDomain this resolves to that
        /// domain's own instance, loaded from the copied config.
        /// </summary>
        static AccessControlService<Securable, Verb, Subject> Service
        {
            get { return AccessControlService<Securable, Verb, Subject>.Instance; }
        }

        /// <summary>
        /// Hooks are set to null as well as entries cleared, because a previous test may have left
        /// its roles or ancestor delegate on the shared instance.
        /// </summary>
        public AccessControlServiceTests()
        {
            Service.ClearAccessControlEntries();
            Service.GetRoles = null;
            Service.GetAncestor = null;
        }

        /// <summary>
        /// Runs the test in a new application domain, where the service starts afresh from App.config
        /// with another default provider, and returns what the test passed to Answer. The domain is
        /// not unloaded: Mono aborts on that.
        /// </summary>
        static bool InDomain(string defaultProvider, CrossAppDomainDelegate test)
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            // Replace swaps only the exact text defaultProvider="xml", so the copy differs from
            // App.config only in which provider is the default.
            var config = Path.Combine(Path.GetTempPath(), "nsecurity-" + defaultProvider + ".config");
            File.WriteAllText(config, File.ReadAllText(setup.ConfigurationFile)
                .Replace("defaultProvider=\"xml\"", "defaultProvider=\"" + defaultProvider + "\""));
            // Keeping ApplicationBase lets the new domain load the test assemblies, while
            // ConfigurationFile points it at the copy.
            var domain = AppDomain.CreateDomain(defaultProvider, null,
                new AppDomainSetup { ApplicationBase = setup.ApplicationBase, ConfigurationFile = config });
            // An exception thrown inside the callback surfaces here, which is how the Throws
            // assertions see ProviderException and IOException.
            domain.DoCallBack(test);
            return (bool)domain.GetData("answer");
        }

        static void Answer(bool answer)
        {
            // This runs inside the new domain, so CurrentDomain is the one whose data InDomain
            // reads back.
            AppDomain.CurrentDomain.SetData("answer", answer);
        }

        [Fact]
        public void Configuration_LoadsEveryProviderAndUsesTheDefault()
        {
            // The test App.config makes xml the default, with application name tests, and
            // configures one other provider, memory.
            Assert.IsType<AccessControlXmlProvider<Securable, Verb, Subject>>(Service.Provider);
            Assert.Equal(2, Service.Providers.Count);
            Assert.Same(Service.Provider, Service.Providers["xml"]);
            Assert.Equal("tests", Service.Provider.ApplicationName);

            var memory = Service.Providers["memory"];
            Assert.IsType<AccessControlMemoryProvider<Securable, Verb, Subject>>(memory);
            Assert.Equal("/", memory.ApplicationName);
            Assert.Equal("Rules kept in memory", memory.Description);
        }

        [Fact]
        public void Configuration_DefaultProviderThatNamesNone_Throws()
        {
            // The service is first used inside the new domain, so the failure comes when IsAllowed
            // makes it load the provider that "missing" does not name.
            var error = Assert.Throws<ProviderException>(
                () => InDomain("missing", () => Answer(Service.IsAllowed(Root, Read, Alice))));
            Assert.Equal("Unable to load default provider", error.Message);
        }

        [Fact]
        public void ProviderCollection_RefusesNullAndOtherTypeArguments()
        {
            var providers = new AccessControlProviderCollection<Securable, Verb, Subject>();

            Assert.Throws<ArgumentNullException>(() => providers.Add(null));
            // The collection is typed to Securable, Verb and Subject, so a provider built over
            // strings is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => providers.Add(new AccessControlMemoryProvider<string, string, string>()));
        }

        [Fact]
        public void AllowDenyAndClear_DecideIsAllowed()
        {
            Assert.False(Service.IsAllowed(Root, Read, Alice));

            Service.Allow(Root, Read, Alice);
            Assert.True(Service.IsAllowed(Root, Read, Alice));

            // A Deny on the same triple turns the earlier Allow false; clearing removes both, so a
            // new Allow is true again.
            Service.Deny(Root, Read, Alice);
            Assert.False(Service.IsAllowed(Root, Read, Alice));

            Service.ClearAccessControlEntries();
            Service.Allow(Root, Read, Alice);
            Assert.True(Service.IsAllowed(Root, Read, Alice));
        }

        [Fact]
        public void Entries_MatchObjectsByName()
        {
            Service.Allow(Root, Read, Alice);

            // These are new instances, so matching is by Name and not by reference; write has no
            // entry, giving false.
            Assert.True(Service.IsAllowed(new Securable("root"), new Verb("read"), new Subject("alice")));
            Assert.False(Service.IsAllowed(new Securable("root"), new Verb("write"), new Subject("alice")));
        }

        [Fact]
        public void Roles_CountForTheSubject_AndARoleDenyWins()
        {
            // Only alice has the Admins role; first the role's allow grants her read, then the
            // role's deny beats her own allow.
            Service.GetRoles = subject => subject.Name == "alice" ? new[] { Admins } : new Subject[0];
            Service.Allow(Root, Read, Admins);
            Assert.True(Service.IsAllowed(Root, Read, Alice));

            Service.ClearAccessControlEntries();
            Service.Allow(Root, Read, Alice);
            Service.Deny(Root, Read, Admins);
            Assert.False(Service.IsAllowed(Root, Read, Alice));
        }

        [Fact]
        public void Ancestors_DecideForAChildWithoutEntries_UntilTheChildHasOne()
        {
            // GrandChild has no entry, so the check climbs to Child and its allow for alice gives
            // true. Admins has no entry at any level, so it gets false.
            Service.GetAncestor = securable => (Securable)securable.Parent;
            Service.Deny(Root, Read, Alice);
            Service.Allow(Child, Read, Alice);

            Assert.False(Service.IsAllowed(Root, Read, Alice));
            Assert.True(Service.IsAllowed(Child, Read, Alice));
            Assert.True(Service.IsAllowed(GrandChild, Read, Alice));
            Assert.False(Service.IsAllowed(GrandChild, Read, Admins));
        }

        [Fact]
        public void Changed_ReceivesEachAddedEntry()
        {
            var received = new List<AccessControlEntry>();
            // The event is static, so the handler is removed in finally to keep later tests from
            // adding to this list.
            ChangedEventHandler<Securable, Verb, Subject> handler = received.Add;
            AccessControlService<Securable, Verb, Subject>.Changed += handler;
            try
            {
                Service.Allow(Root, Read, Alice);
                Service.Deny(Child, Read, Admins);
            }
            finally
            {
                AccessControlService<Securable, Verb, Subject>.Changed -= handler;
            }

            Assert.Equal(new[] { "root read alice Allow", "child read admins Deny" },
                received.Select(e => e.Securable + " " + e.Verb + " " + e.Subject + " " + e.AccessType));
        }

        [Fact]
        public void XmlProvider_ReadsItsFileAtStart_PersistsChanges_AndLoadsAString()
        {
            // With no file, the new domain starts from an empty rule set and answers false.
            File.Delete("acl.xml");
            Assert.False(InDomain("xml", () => Answer(Service.IsAllowed(Root, Read, Admins))));

            Service.Allow(Root, Read, Admins);
            Service.Provider.PersistChanges();
            var acl = XDocument.Load("acl.xml").Root;
            Assert.Equal("acl", acl.Name.LocalName);
            Assert.Equal("<ace securable=\"root\" verb=\"read\" subject=\"admins\" access=\"Allow\" />",
                acl.Elements().Single().ToString());
            // A new domain reads the file at start and sees the saved allow; with the file locked
            // by FileShare.None, that start fails with an IOException.
            Assert.True(InDomain("xml", () => Answer(Service.IsAllowed(Root, Read, Admins))));
            using (File.Open("acl.xml", FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.ThrowsAny<IOException>(() => InDomain("xml", () => Answer(Service.IsAllowed(Root, Read, Admins))));
            }

            // The assembly count is taken before and after, and the test expects loading a string
            // to add none to this domain.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            Service.Provider.LoadAccessControl("<acl><ace securable=\"root\" verb=\"write\" subject=\"admins\" access=\"Allow\" /></acl>");
            Assert.Equal(assemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
            // The loaded string replaces the rules, so the read allow is gone and only write is
            // granted.
            Assert.False(Service.IsAllowed(Root, Read, Admins));
            Assert.True(Service.IsAllowed(Root, new Verb("write"), Admins));
        }

        [Fact]
        public void MemoryProvider_KeepsRulesForItsLife()
        {
            // In the memory provider neither PersistChanges nor loading an empty acl removes the
            // allow, so the answer stays true.
            Assert.True(InDomain("memory", () =>
            {
                Service.Allow(Root, Read, Alice);
                Service.Provider.PersistChanges();
                Service.Provider.LoadAccessControl("<acl />");
                Answer(Service.IsAllowed(Root, Read, Alice));
            }));
        }
    }
}
