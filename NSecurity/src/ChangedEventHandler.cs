/*
 * Signature of the service's Changed event, raised with each added entry.
 */
namespace NSecurity
{
    public delegate void ChangedEventHandler<TSecurable, TVerb, TSubject>(AccessControlEntry entry);

}
