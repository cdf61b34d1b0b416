/*
 * Abstract mass method of one instrument: each subclass supplies its device kind and class name,
 * and hands out its MRM transitions, events, event parameter block and per-event periods.
 */
using System.Collections.Generic;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Mass parameters (mass method) of one instrument.
    /// </summary>
    public abstract class SmzMassParameters
    {
        public abstract DeviceID DeviceID { get; }
        public abstract uint NextKeyID { get; }
        public abstract string ClassName { get; }

        public abstract List<MrmTransition> GetMrmTransition();
        public abstract int GetPeriod(short nSegment, short nEventIndex);
        public abstract List<Tlm3030Event> GetEvent();
        public abstract STlm3030Param GetEventParam();
    }
}
