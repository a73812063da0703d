using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace NSecurity.Providers
{
    public class AccessControlXmlProvider<TSecurable, TVerb, TSubject> : AccessControlMemoryProvider<TSecurable, TVerb, TSubject>
        where TSecurable : class
        where TVerb : class
        where TSubject : class
    {
        string filename;
        static readonly Dictionary<Tuple<string, Type>, XmlSerializer> serializers = new Dictionary<Tuple<string, Type>, XmlSerializer>();
        public override string Description { get { return "XML Access Control Provider"; } }
        public string FileName { get { return filename; } set { filename = value; } }

        /// <summary>
        /// Creates an XmlSerializer for our XML file but set custom root element name, once for each
        /// root and type: every serializer made with overrides builds an assembly that is never unloaded.
        /// </summary>
        /// <param name="root">Custom root element name.</param>
        /// <param name="type">Custom type.</param>
        /// <returns>XmlSerializer for our XML file with custom root element name.</returns>
        public XmlSerializer CreateSerializer(string root, Type type)
        {
            var key = Tuple.Create(root, type);
            lock (serializers)
            {
                XmlSerializer xmlSerializer;
                if (!serializers.TryGetValue(key, out xmlSerializer))
                {
                    XmlAttributes xmlAttributes = new XmlAttributes();
                    xmlAttributes.XmlRoot = new XmlRootAttribute() { ElementName = root };

                    XmlAttributeOverrides xmlOverrides = new XmlAttributeOverrides();
                    xmlOverrides.Add(type, xmlAttributes);

                    xmlSerializer = new XmlSerializer(type, xmlOverrides);
                    serializers[key] = xmlSerializer;
                }
                return xmlSerializer; // Return XmlSerializer object.
            }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // A missing "filename" key leaves FileName null, and loading then finds no file.
            FileName = config["filename"];

            LoadAccessControl();
        }

        public override void PersistChanges()
        {
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, CloseOutput = true };

            // The file is overwritten on each save. CloseOutput closes the StreamWriter along with
            // the XmlWriter.
            using (XmlWriter writer = XmlWriter.Create(new StreamWriter(FileName), settings))
            {
                // Saving and loading must use the same root name, "acl", or loading will not match
                // the saved root.
                var serializer = CreateSerializer("acl", typeof(List<AccessControlEntry>));
                var aclNamespace = new XmlSerializerNamespaces();
                // An empty prefix mapped to an empty namespace keeps the default xsi and xsd
                // declarations off the root element.
                aclNamespace.Add(string.Empty, string.Empty);
                serializer.Serialize(writer, Entries, aclNamespace);
            }
        }

        public override void LoadAccessControl(string entries = null)
        {
            if (string.IsNullOrEmpty(entries))
            {
                try
                {
                    // A missing file keeps the current rules and returns quietly, so the first run
                    // starts from an empty set; a file that exists but cannot be read throws.
                    entries = File.ReadAllText(FileName);
                }
                catch (Exception) when (!File.Exists(FileName))
                {
                    return;
                }
            }

            using (TextReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(entries))))
            {
                // DTDs are refused and no resolver is set, so the document cannot pull in external
                // entities.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader xmlReader = XmlReader.Create(reader, readerSettings))
                {
                    var serializer = CreateSerializer("acl", typeof(List<AccessControlEntry>));
                    // Replaces the whole list with the parsed rules instead of merging them into
                    // the current ones.
                    Entries = (List<AccessControlEntry>)serializer.Deserialize(xmlReader);
                }
            }
        }
    }
}
