/*
 * Whether an entry grants access or refuses it.
 */
namespace NSecurity
{
    public enum AccessType
    {
        Allow = 0,
        Deny = 1
    }
}
