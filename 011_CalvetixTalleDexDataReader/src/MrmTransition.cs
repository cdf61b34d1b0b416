namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// One MRM transition of the mass method.
    /// </summary>
    public class MrmTransition
    {
        /// <summary>Precursor m/z (range)</summary>
        public double[] ParentMz { get; set; }

        /// <summary>Product m/z (range)</summary>
        public double[] ChildMz { get; set; }

        public short Segment { get; set; }
        public short Event { get; set; }
        public short Channel { get; set; }

        /// <summary>Running number over the whole method, from 1</summary>
        public short Number { get; set; }

        /// <summary>Collision energy (V)</summary>
        public double CE { get; set; }

        public ushort Polarity { get; set; }
    }
}
