using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// Day of week, 0..6 = Sunday..Saturday as System.DayOfWeek; -1 = every day, which is its default.
    /// Written by XmlSerializer as the plain text of its element (the day's name; empty for every day).
    /// </summary>
    public struct BDayOfWeek : IXmlSerializable
    {
        private DayOfWeek m_dayOfWeek;
        /// <summary>
        /// Needed because Sunday is 0: without the flag, a default value would read as Sunday
        /// instead of every day.
        /// </summary>
        private bool m_bSpecified;

        public static explicit operator BDayOfWeek(DayOfWeek dayOfWeek)
        {
            BDayOfWeek ret = new BDayOfWeek();
            ret.m_dayOfWeek = dayOfWeek;
            ret.m_bSpecified = true;
            return ret;
        }

        public int ToInt()
        {
            return m_bSpecified ? (int)m_dayOfWeek : -1;
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            string sz = reader.ReadElementContentAsString();
            // The name must match a System.DayOfWeek member, or Enum.Parse throws. Empty text
            // gives the every-day default.
            this = sz.Length == 0 ? new BDayOfWeek() : (BDayOfWeek)(DayOfWeek)Enum.Parse(typeof(DayOfWeek), sz);
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteString(m_bSpecified ? m_dayOfWeek.ToString() : "");
        }
    }
}
