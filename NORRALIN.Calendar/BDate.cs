/*
 * Wraps a calendar date kept as DateTime ticks at midnight, plus a flag that tells a set date from
 * the default empty one. Reads and writes it through IXmlSerializable as yyyy-MM-dd text in the
 * invariant culture.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// A date at 00:00; a default BDate is empty.
    /// Written by XmlSerializer as the plain text of its element (yyyy-MM-dd).
    /// </summary>
    public struct BDate : IXmlSerializable
    {
        private long m_ticks;
        private bool m_bSpecified;

        public static explicit operator BDate(DateTime dt)
        {
            BDate ret = new BDate();
            // dt.Date drops the time of day, so an input at 15:30 stores the ticks of that day's
            // 00:00. Every date made here or read from XML is therefore a whole day.
            ret.m_ticks = dt.Date.Ticks;
            ret.m_bSpecified = true;
            return ret;
        }

        public long Ticks
        {
            get
            {
                return m_ticks;
            }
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
            this = (BDate)DateTime.ParseExact(reader.ReadElementContentAsString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteString(new DateTime(m_ticks).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }
}
