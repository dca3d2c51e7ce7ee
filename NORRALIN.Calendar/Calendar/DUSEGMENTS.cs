/*
 * Holds seven long segments laid out symmetrically: three setup parts, the core Du, then three
 * tidy parts in mirrored order. It offers positional access and three nested totals, each dropping
 * one more outer pair.
 */
namespace NORRALIN.Calendar
{
    public struct DUSEGMENTS
    {
        public long SetupE;
        public long SetupI;
        public long SetupA;

        public long Du;

        public long TidyA;
        public long TidyI;
        public long TidyE;

        /// <summary>
        /// Copies every field of the other instance one by one.
        /// </summary>
        public DUSEGMENTS(DUSEGMENTS other)
        {
            SetupE = other.SetupE;
            SetupI = other.SetupI;
            SetupA = other.SetupA;

            Du = other.Du;

            TidyA = other.TidyA;
            TidyI = other.TidyI;
            TidyE = other.TidyE;
        }
        public DUSEGMENTS(long setupE, long setupI, long setupA,
            long du,
            long tidyA, long tidyI, long tidyE)
        {
            SetupE = setupE;
            SetupI = setupI;
            SetupA = setupA;

            Du = du;

            TidyA = tidyA;
            TidyI = tidyI;
            TidyE = tidyE;
        }

        /// <summary>
        /// Indexes 0 to 6 follow field order from SetupE to TidyE; any other index returns 0 rather
        /// than throwing.
        /// </summary>
        public long this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return SetupE;
                    case 1:
                        return SetupI;
                    case 2:
                        return SetupA;
                    case 3:
                        return Du;
                    case 4:
                        return TidyA;
                    case 5:
                        return TidyI;
                    case 6:
                        return TidyE;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Sum of all seven segments; fields set to 1 through 7 in order give 28. It is computed,
        /// so XmlIgnore keeps it out of XML output.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long EIADuAIE
        {
            get
            {
                return SetupE + SetupI + SetupA + Du + TidyA + TidyI + TidyE;
            }
        }
        /// <summary>
        /// Leaves out the outermost pair, SetupE and TidyE; fields 1 through 7 give 20.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long IADuAI
        {
            get
            {
                return SetupI + SetupA + Du + TidyA + TidyI;
            }
        }
        /// <summary>
        /// Only Du and its innermost neighbours; fields 1 through 7 give 12.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long ADuA
        {
            get
            {
                return SetupA + Du + TidyA;
            }
        }
    };

}
