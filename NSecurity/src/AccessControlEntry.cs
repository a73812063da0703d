/*
 * Holds one access rule as an XML "ace" element whose attributes are securable, verb, subject and
 * access. Create and the three ToString helpers turn objects of any type into the stored strings.
 * An object that implements ISecurable, IVerb or ISubject contributes its Name, and any other
 * object contributes its ToString result. The service builds entries through its provider and
 * passes each one added to its Changed event.
 */
using System.Xml.Serialization;

namespace NSecurity
{
    [XmlType(TypeName = "ace")]
    public class AccessControlEntry
    {
        [XmlAttribute(AttributeName = "securable")]
        public string Securable { get; set; }

        [XmlAttribute(AttributeName = "verb")]
        public string Verb { get; set; }

        [XmlAttribute(AttributeName = "subject")]
        public string Subject { get; set; }

        [XmlAttribute(AttributeName = "access")]
        public AccessType AccessType { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create entries while it reads XML.
        /// </summary>
        public AccessControlEntry()
        {

        }

        public AccessControlEntry(string securable, string verb, string subject, AccessType accessType)
        {
            Securable = securable;
            Verb = verb;
            Subject = subject;
            AccessType = accessType;
        }

        /// <summary>
        /// Each generic argument goes through its matching helper, so a plain string and a named
        /// object can be mixed in one entry.
        /// </summary>
        public static AccessControlEntry Create<TSecurable, TVerb, TSubject>(
            TSecurable securable, TVerb verb, TSubject subject, AccessType accessType)
        {
            return new AccessControlEntry(
                SecurableToString(securable), VerbToString(verb), SubjectToString(subject), accessType);
        }

        public static string SubjectToString<TSubject>(TSubject subject)
        {
            // A subject that implements ISubject is stored by its Name, while a plain string such
            // as "alice" is stored unchanged as "alice".
            if (subject is ISubject)
            {
                return (subject as ISubject).Name;

            }
            else
            {
                return subject.ToString();
            }
        }

        public static string VerbToString<TVerb>(TVerb verb)
        {
            if (verb is IVerb)
            {
                return (verb as IVerb).Name;

            }
            else
            {
                return verb.ToString();
            }
        }

        public static string SecurableToString<TSecurable>(TSecurable securable)
        {
            if (securable is ISecurable)
            {
                return (securable as ISecurable).Name;

            }
            else
            {
                return securable.ToString();
            }
        }
    }
}
