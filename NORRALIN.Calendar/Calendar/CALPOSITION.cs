namespace NORRALIN.Calendar
{
    /// <summary>
    /// Value type: assigning or passing a CALPOSITION copies its fields, so changing a copy leaves
    /// the original unchanged.
    /// </summary>
    public struct CALPOSITION
    {
        public long                     atDateTime;
        public EnumCalEvent             Event;

        // search position 1
        public BitPattern_Whole.EnumCellIndex       indexWholeCell;
        public int                      nIndexLoopInDay;

        // search position 2
        public BitPattern_Day.EnumCellIndex          indexDayCell;

        // search position 3
        public int                      nIndexInPhase2;// this is for evaluation of PHASE4, indciates position of output set

        public ReadOnlyBitPattern_Whole background;

        public void DebugPrint()
        {
        }
    }
}
