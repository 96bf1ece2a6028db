// Stands in for Windows' WinRT API of namespace Windows.Data.Xml.Dom on machines without Windows:
// the XML document that toast content is loaded into, parsed with System.Xml.
using DomDocument = System.Xml.XmlDocument;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private DomDocument _document = new DomDocument();

        /// <summary>
        /// Parses the XML text; bad XML throws, as on Windows.
        /// </summary>
        public void LoadXml(string xml)
        {
            var document = new DomDocument();
            document.LoadXml(xml);
            this._document = document;
        }

        public string GetXml()
        {
            return this._document.OuterXml;
        }
    }
}
