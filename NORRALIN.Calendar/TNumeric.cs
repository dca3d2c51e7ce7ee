/*
 * Wraps a numeric value type with a flag that tells a set value from the default empty one, and
 * reads and writes the number as element text for XmlSerializer.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// An optional number; a default TNumeric is empty.
    /// Written by XmlSerializer as the plain text of its element.
    /// </summary>
    public struct TNumeric<T> : IXmlSerializable
        where T : struct, IConvertible
    {
        private T m_value;
        private bool m_bSpecified;

        public static explicit operator TNumeric<T>(T value)
        {
            TNumeric<T> ret = new TNumeric<T>();
            ret.m_value = value;
            ret.m_bSpecified = true;
            return ret;
        }

        public bool IsEmpty
        {
            get
            {
                return !m_bSpecified;
            }
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Convert.ChangeType parses the text in the invariant culture, so the text 2 for an
            // int gives 2. Going through the explicit operator marks the result as set.
            this = (TNumeric<T>)(T)Convert.ChangeType(reader.ReadElementContentAsString(), typeof(T), CultureInfo.InvariantCulture);
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteString(m_value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
