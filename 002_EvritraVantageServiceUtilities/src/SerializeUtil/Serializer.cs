/*
 * Converts objects to and from XML strings with XmlSerializer, sharing one set of reader and
 * writer settings. Readers skip DTDs and have no resolver. Output is indented, keeps its XML
 * declaration, drops the default xsi/xsd namespace declarations, and is produced through
 * Utf8StringWriter so the declaration names UTF-8.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class XmlStringSerializer
    {
        /// <summary>
        /// DtdProcessing.Ignore skips any DTD, and a null XmlResolver loads no external resources.
        /// CheckCharacters false lets characters invalid in XML through instead of throwing.
        /// </summary>
        private static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings()
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            CheckCharacters = false,
            IgnoreWhitespace = true
        };

        /// <summary>
        /// Entitize writes newlines in text content as character references, so they survive being
        /// read back with IgnoreWhitespace set.
        /// </summary>
        private static readonly XmlWriterSettings XmlWriterSettings = new XmlWriterSettings()
        {
            Indent = true,
            OmitXmlDeclaration = false,
            NewLineHandling = NewLineHandling.Entitize,
            Encoding = new UTF8Encoding(false, false),
        };

        /// <summary>
        /// A single empty prefix and namespace keeps the serializer from adding xmlns:xsi and
        /// xmlns:xsd to the root element.
        /// </summary>
        private static readonly XmlSerializerNamespaces SerializerNamespaces = new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", "") });

        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
#pragma warning disable CA5369
            using (var reader = XmlReader.Create(new StringReader(xml), ReaderSettings))
#pragma warning restore CA5369
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Uses the runtime type of instance, so a derived object serializes with its own members.
        /// The writer is disposed before ToString so all output is flushed.
        /// </summary>
        public static string Serialize(object instance)
        {
            XmlSerializer serializer = new XmlSerializer(instance.GetType());
            // XmlWriter takes the declared encoding from the TextWriter; a plain StringWriter
            // would report UTF-16.
            StringWriter stringWriter = new Utf8StringWriter();
            using (XmlWriter writer = XmlWriter.Create(stringWriter, XmlWriterSettings))
            {
                serializer.Serialize(writer, instance, SerializerNamespaces);
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Deserializes the XML payload into an object of the given type.
        /// </summary>
        /// <param name="payload">XML Data</param>
        /// <param name="typeInfo">Type to deserialize</param>
        /// <returns>Object of deserialize data</returns>
        internal static object Deserialize(string payload, Type typeInfo)
        {
            XmlSerializer serializer = new XmlSerializer(typeInfo);
#pragma warning disable CA5369
            using (var reader = XmlReader.Create(new StringReader(payload), ReaderSettings))
#pragma warning restore CA5369
            {
                return serializer.Deserialize(reader);
            }
        }
    }

    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// Reported only for the XML declaration; the string itself stays a .NET UTF-16 string.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
