/*
 * Action whose Name becomes the verb string of an entry.
 */
namespace NSecurity
{
    public interface IVerb
    {
        string Name { get; set; }
    }
}
