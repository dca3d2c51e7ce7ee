/*
 * Holds a time of day as ticks since midnight and converts it to and from HH:mm text for
 * XmlSerializer; BTimeTo reuses the two internal helpers here.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// Start time of day, [00:00, 24:00); its default is 00:00.
    /// Written by XmlSerializer as the plain text of its element (HH:mm).
    /// </summary>
    public struct BTimeFrom : IXmlSerializable
    {
        private long m_ticks;

        public static explicit operator BTimeFrom(TimeSpan time)
        {
            BTimeFrom ret = new BTimeFrom();
            ret.m_ticks = time.Ticks;
            return ret;
        }

        public long Ticks
        {
            get
            {
                return m_ticks;
            }
        }

        internal static string _Format(long ticks)
        {
            // Hours are counted from the whole tick value and minutes are taken modulo 60. Seconds
            // are therefore dropped, and a full day of ticks prints as 24:00.
            return string.Format("{0:00}:{1:00}", ticks / TimeSpan.TicksPerHour, ticks / TimeSpan.TicksPerMinute % 60);
        }
        internal static long _Parse(string szHHmm)
        {
            string[] parts = szHHmm.Split(':');
            // Reads only the first two colon-separated parts; for 12:30 it returns 12 hours plus
            // 30 minutes of ticks.
            return int.Parse(parts[0]) * TimeSpan.TicksPerHour + int.Parse(parts[1]) * TimeSpan.TicksPerMinute;
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            m_ticks = _Parse(reader.ReadElementContentAsString());
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteString(_Format(m_ticks));
        }
    }
}
