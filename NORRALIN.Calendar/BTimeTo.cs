using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// End time of day, (00:00, 24:00]; its default is 24:00, so a record read back
    /// without FinishTime spans to the end of the day again.
    /// Written by XmlSerializer as the plain text of its element (HH:mm, 24:00 at the most).
    /// </summary>
    public struct BTimeTo : IXmlSerializable
    {
        /// <summary>
        /// Stored as the distance to 24:00 so that the zero default means 24:00. Example: 18:00 is
        /// kept as 6 hours, and Ticks gives 24 - 6 = 18 hours.
        /// </summary>
        private long m_ticksBefore24;

        public static explicit operator BTimeTo(TimeSpan time)
        {
            BTimeTo ret = new BTimeTo();
            ret.m_ticksBefore24 = TimeSpan.TicksPerDay - time.Ticks;
            return ret;
        }

        public long Ticks
        {
            get
            {
                return TimeSpan.TicksPerDay - m_ticksBefore24;
            }
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            m_ticksBefore24 = TimeSpan.TicksPerDay - BTimeFrom._Parse(reader.ReadElementContentAsString());
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteString(BTimeFrom._Format(Ticks));
        }
    }
}
