namespace ObriRia.Core.Domain.Alignment
{
    /// <summary>
    /// One peptide (modified sequence and charge) as seen by retention time alignment: a
    /// representative RT and the indexed RT it is given on the common scale.
    /// </summary>
    public class PeptideLight
    {
        private double _indexedRT;

        public string ModdedSequence { get; set; }

        public int Charge { get; set; }

        public double RT { get; set; }

        /// <summary>
        /// Where the peptide starts and stops eluting.
        /// </summary>
        public double MinRT { get; set; }

        public double MaxRT { get; set; }

        /// <summary>
        /// Setting it marks the index as set; a reference peptide keeps its index once set, and
        /// only HardSetIndexedRT changes it then.
        /// </summary>
        public double IndexedRT
        {
            get { return _indexedRT; }
            set
            {
                if (IsReference && IsIndexedRTSet)
                {
                    return;
                }
                HardSetIndexedRT(value);
            }
        }

        public bool IsIndexedRTSet { get; private set; }

        public bool IsReference { get; set; }

        public void HardSetIndexedRT(double indexedRT)
        {
            _indexedRT = indexedRT;
            IsIndexedRTSet = true;
        }

        public override string ToString()
        {
            return ModdedSequence + "+" + Charge;
        }
    }
}
