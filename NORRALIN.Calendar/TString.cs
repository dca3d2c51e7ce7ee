using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// Free text: names, memos, amounts kept as text.
    /// Written by XmlSerializer as the plain text of its element.
    /// </summary>
    public struct TString : IXmlSerializable
    {
        private string m_sz;

        public static explicit operator TString(string sz)
        {
            TString ret = new TString();
            ret.m_sz = sz;
            return ret;
        }

        public bool IsEmpty
        {
            get
            {
                // null and "" count alike as empty.
                return string.IsNullOrEmpty(m_sz);
            }
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // An empty element reads back as "", which IsEmpty treats the same as null.
            m_sz = reader.ReadElementContentAsString();
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // null is written as an empty element rather than skipped.
            writer.WriteString(m_sz ?? "");
        }
    }
}
