/*
 * Protected resource whose Name becomes the securable string of an entry.
 */
namespace NSecurity
{
    public interface ISecurable
    {
        string Name { get; }

        ISecurable Parent { get; }
    }
}
