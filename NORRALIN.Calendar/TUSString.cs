/*
 * Wraps a string used as a key, with ordinal comparison, equality and hashing that all treat null
 * the same as the empty string, and plain-text XML reading and writing.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRALIN
{
    /// <summary>
    /// ID or code (calendar, bank, account, currency), compared ordinally by value.
    /// Written by XmlSerializer as the plain text of its element.
    /// </summary>
    public struct TUSString : IEquatable<TUSString>, IXmlSerializable
    {
        private string m_sz;

        public static explicit operator TUSString(string sz)
        {
            TUSString ret = new TUSString();
            ret.m_sz = sz;
            return ret;
        }

        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(m_sz);
            }
        }

        public static int Compare(TUSString a, TUSString b)
        {
            // Null becomes the empty string before the ordinal compare, so a default TUSString
            // equals one made from an empty string, and case differences count.
            return string.CompareOrdinal(a.m_sz ?? "", b.m_sz ?? "");
        }
        public static bool operator ==(TUSString a, TUSString b)
        {
            return Compare(a, b) == 0;
        }
        public static bool operator !=(TUSString a, TUSString b)
        {
            return Compare(a, b) != 0;
        }
        public bool Equals(TUSString other)
        {
            return Compare(this, other) == 0;
        }
        public override bool Equals(object obj)
        {
            return obj is TUSString && Compare(this, (TUSString)obj) == 0;
        }
        public override int GetHashCode()
        {
            // Hashes the same null-to-empty substitute that Compare uses, so values that compare
            // equal hash equal.
            return (m_sz ?? "").GetHashCode();
        }
        public override string ToString()
        {
            // Never returns null.
            return m_sz ?? "";
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Keeps the element text as read; an empty element gives an empty string, not null.
            m_sz = reader.ReadElementContentAsString();
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            writer.WriteString(m_sz ?? "");
        }
    }
}
