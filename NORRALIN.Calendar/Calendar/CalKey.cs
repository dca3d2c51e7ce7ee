/*
 * Builds and compares composite calendar keys made of (calendar type, code) cells. CalKeyBuilder
 * collects cells one at a time into a list kept in _CELL.Compare order, dropping cells equal to
 * one already held, and ToCALKEY copies that list into a CalKey. CalKey treats its cell sequence
 * as its value: Compare, Equals, the == and != operators, GetHashCode and ToString all walk the
 * cells in stored order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NORRALIN.Calendar
{
    public class CalKeyBuilder
    {
        /// <summary>
        /// Kept in ascending _CELL.Compare order with no two equal cells; Add is the only method
        /// that inserts, and it keeps that rule.
        /// </summary>
        private List<CalKey._CELL> m_sortedkeys = new List<CalKey._CELL>();

        /// <summary>
        /// constructor
        /// </summary>
        public CalKeyBuilder(){
        }


        /// <summary>
        /// make empty CalKeyBuilder
        /// </summary>
        public void Clear()
        {
            m_sortedkeys.Clear();
        }

        /// <summary>
        /// Inserts one cell at its sorted position, or does nothing if an equal cell is already
        /// present. After the fast paths for an empty list, a new smallest cell and a new largest
        /// cell, the list is known to satisfy first &lt;= new &lt;= last, and a binary search
        /// narrows iS and iE to neighbours that bracket the new cell.
        /// </summary>
        public void Add( CalKey.EnumCalendarType type, TUSString szCODE)
        {
            CalKey._CELL newCell = new CalKey._CELL();
            newCell.CalendarType = type;
            newCell.szCODE = szCODE;

            if(m_sortedkeys.Count == 0) {
                m_sortedkeys.Add(newCell);
                return;
            }
            

            int iS = 0;
            int iE = m_sortedkeys.Count - 1;
            // A cell equal to the first or last cell fails both strict tests and falls through, so
            // the duplicate checks after the search catch it.
            if(CalKey._CELL.Compare(newCell, m_sortedkeys[iS]) < 0){
                m_sortedkeys.Insert(iS, newCell);
                return;
            }else if(CalKey._CELL.Compare(m_sortedkeys[iE], newCell) < 0){
                m_sortedkeys.Add(newCell);
                return;
            }


            // Invariant: m_sortedkeys[iS] <= newCell <= m_sortedkeys[iE]. The loop ends with iE ==
            // iS + 1, or with iS == iE == 0 for a one-cell list. Example: for cells P < Q < R and
            // a new cell between P and Q, iS = 0 and iE = 2; iM = 1 finds Q above the new cell, so
            // iE becomes 1, and the cell is inserted at index 1.
            while(iS < iE - 1){
                int iM = (iS + iE) / 2;

                if(CalKey._CELL.Compare(m_sortedkeys[iM], newCell) <= 0) {
                    iS = iM;
                }else{
                    iE = iM;
                }
            }

            {
                int comp = CalKey._CELL.Compare(newCell, m_sortedkeys[iS]);
                if(comp == 0) {
                    return;
                }else if(comp < 0){
                    m_sortedkeys.Insert(iS, newCell);
                    return;
                }else{
                    // The new cell is above m_sortedkeys[iS] and, by the invariant, at most
                    // m_sortedkeys[iE], so it either equals iE's cell or goes just before it.
                    comp = CalKey._CELL.Compare(newCell, m_sortedkeys[iE]);
                    if(comp == 0) {
                        return;
                    }else if(comp < 0){
                        m_sortedkeys.Insert(iE, newCell);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// add string
        /// </summary>
        /// <param name="key">key string items to add</param>
        public void Add(CalKey key)
        {
            // Merges another key's cells through the sorted Add, so a cell already in this builder
            // is kept only once.
            for(int i = 0; i < key.m_sortedkeys.Count; i++){
                this.Add(key.m_sortedkeys[i].CalendarType, key.m_sortedkeys[i].szCODE);
            }
        }


        /// <summary>
        /// convert key-builder to key
        /// </summary>
        /// <returns>CalKey</returns>
        public CalKey ToCALKEY()
        {
            // CalKey copies the cells into its own list, so later Add or Clear calls on this
            // builder do not change keys already returned.
            return new CalKey(m_sortedkeys);
        }
    }


    public class CalKey : ICloneable, IEquatable<CalKey>
    {
        #region class members
        /// <summary>
        /// The numeric values (General 0, Resource 1) decide cell order before the code does, and
        /// are also mixed into the hash.
        /// </summary>
        public enum EnumCalendarType : int {
            General,
            Resource,
        }
        internal struct _CELL
        {
            public EnumCalendarType CalendarType;
            public TUSString szCODE;


            /// <summary>
            /// compare
            /// </summary>
            /// <param name="a"></param>
            /// <param name="b"></param>
            /// <returns></returns>
            public static int Compare(_CELL a, _CELL b)
            {
                // The type is compared first, so every General cell sorts before every Resource
                // cell whatever their codes.
                if(a.CalendarType != b.CalendarType) {
                    return (int)a.CalendarType - (int)b.CalendarType;
                } else if(! (a.szCODE == b.szCODE)){
                    return TUSString.Compare(a.szCODE, b.szCODE);
                } else {
                    return 0;
                }
            }
        }
        #endregion

        internal  List<_CELL>  m_sortedkeys; // list of key cells


        /// <summary>
        /// Count
        /// </summary>
        internal int Count
        {
            get
            {
                return m_sortedkeys.Count;
            }
        }


        /// <summary>
        /// indexer
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>_CELL</returns>
        internal _CELL this[int index]
        {
            get{
                return m_sortedkeys[index];
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sortedkeys">sorted keys</param>
        internal CalKey(List<_CELL> sortedkeys)
        {
            this.m_sortedkeys = new List<_CELL>();
            for(int i = 0; i < sortedkeys.Count; i++) {
                this.m_sortedkeys.Add(sortedkeys[i]);
            }
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="other">other</param>
        public CalKey(CalKey other)
        {
            m_sortedkeys = new List<_CELL>();
            for(int i = 0; i < other.m_sortedkeys.Count; i++) {
                this.m_sortedkeys.Add(other.m_sortedkeys[i]);
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public CalKey(EnumCalendarType type, TUSString code)
        {            
            m_sortedkeys = new List<_CELL>();
            _CELL cell = new _CELL();
            cell.CalendarType = type;
            cell.szCODE = code;
            m_sortedkeys.Add(cell);
        }




        #region operator methods
        /// <summary>
        /// Folds each cell into a running value: the previous value shifted up 32 bits, the type
        /// shifted to bit 30 and the code's hash in the low bits are ORed together, then reduced
        /// modulo int.MaxValue so the result fits in a non-negative int. A negative code hash
        /// converts to a ulong with its high bits set, so it fills those bits for that step.
        /// </summary>
        public override int GetHashCode()
        {
            ulong xt = 0;
            for(int i = 0; i < this.m_sortedkeys.Count; i ++) {
                ulong a = (xt << 32);
                ulong b = ( ((ulong)this.m_sortedkeys[i].CalendarType) << 30);
                ulong c = ( (ulong)this.m_sortedkeys[i].szCODE.GetHashCode() );
                xt = ( a | b | c ) % (int.MaxValue);
            }


            return (int)xt;
        }
        /// <summary>
        /// Each cell becomes its type name in parentheses followed by its code, and cells are
        /// joined by slashes, for example (General)X/(Resource)Y.
        /// </summary>
        public override string ToString()
        {
            StringBuilder buf = new StringBuilder();

            for(int i = 0; i < this.m_sortedkeys.Count; i++) {
                if(i > 0) {
                    buf.Append("/");
                }
                buf.Append("(" + this.m_sortedkeys[i].CalendarType.ToString() + ")" + this.m_sortedkeys[i].szCODE.ToString());
            }
            return buf.ToString();
        }


        /// <summary>
        /// deepcopy
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public void DeepCopyFrom(CalKey other)
        {
            // Replaces rather than merges: the current cells are dropped before other's cells are
            // appended in their stored order.
            m_sortedkeys.Clear();
            for(int i = 0; i < other.m_sortedkeys.Count; i++) {
                m_sortedkeys.Add(other.m_sortedkeys[i]);
            }
        }

        /// <summary>
        /// deepcopy
        /// </summary>
        /// <returns>object</returns>
        public object Clone()
        {
            return new CalKey(this);
        }

        /// <summary>
        /// The ordering behind every equality member. A null sorts before any key, a key with fewer
        /// cells sorts before one with more, and otherwise the first differing cell decides.
        /// Example: a one-cell key is less than any two-cell key, whatever their codes.
        /// </summary>
        public static int Compare(CalKey a, CalKey b)
        {
            if (Object.ReferenceEquals(a, null) || Object.ReferenceEquals(b, null)) {
                if(ReferenceEquals(a, null) && ReferenceEquals(b, null)) {
                    return 0;
                } else if (Object.ReferenceEquals(a, null)) {
                    return -1;
                } else {
                    return 1;
                }
            }

            if(a.m_sortedkeys.Count != b.m_sortedkeys.Count) {
                return a.m_sortedkeys.Count - b.m_sortedkeys.Count;
            }
            for(int i = 0; i < a.m_sortedkeys.Count; i++) {
                int compare = _CELL.Compare(a.m_sortedkeys[i], b.m_sortedkeys[i]);
                if(compare != 0) {
                    return compare;
                }
            }

            return 0;
        }
        #region IEquatable<CalKey> Members
        public bool Equals(CalKey other)
        {
            return CalKey.Compare(this, other) == 0;
        }
        #endregion
        #endregion

        #region override
        /// <summary>
        /// Value equality, not reference equality: two nulls are equal and a null never equals a
        /// key.
        /// </summary>
        public static bool operator== (CalKey a, CalKey b)
        {
            return Compare(a, b) == 0;
        }

        public static bool operator !=(CalKey a, CalKey b)
        {
            return Compare(a, b) != 0;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a CalKey, null included, is unequal.
            if( ! (obj is CalKey)) {
                return false;
            }
            return Compare(this, (obj as CalKey)) == 0;
        }
        #endregion

    }

}
