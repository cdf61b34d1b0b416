/*
 * Plain data holder for one segment: a start time, an end time and a list of 16-bit event numbers,
 * with no read or write logic.
 */
using System;
using System.Collections.Generic;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Tlm3030_Segment
    /// </summary>
    public class Tlm3030Segment
    {
        public static int MAX_EVENT_SIZE = 64;

        public int _lStartTime;
        public int _lEndTime;
        public List<Int16> _arrayEventNumber = new List<Int16>(); // 各配列の要素数=_tlm3030EventCount
    }
}
