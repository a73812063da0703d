/*
 * Principal whose Name becomes the subject string of an entry.
 */
namespace NSecurity
{
    public interface ISubject
    {
        string Name { get; set; }
    }


}
