namespace NSecurity.Tests
{
    /// <summary>
    /// A securable named by the tests, with an optional parent for the ancestor hook.
    /// </summary>
    public class Securable : ISecurable
    {
        public Securable(string name, ISecurable parent = null)
        {
            Name = name;
            Parent = parent;
        }

        public string Name { get; private set; }

        public ISecurable Parent { get; private set; }
    }

    public class Verb : IVerb
    {
        public Verb(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    public class Subject : ISubject
    {
        public Subject(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
