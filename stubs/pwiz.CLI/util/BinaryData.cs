// Stands in for the outside library ProteoWizard (pwiz.CLI.util): the decoded numbers of one
// binary data array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace pwiz.CLI.util
{
    public sealed class BinaryData : IEnumerable<double>, IDisposable
    {
        private readonly double[] _values;

        internal BinaryData(double[] values)
        {
            _values = values;
        }

        public int Count
        {
            get { return _values.Length; }
        }

        /// <summary>
        /// This indexer has no setter, whereas ProteoWizard's BinaryData is a writable list.
        /// </summary>
        public double this[int index]
        {
            get { return _values[index]; }
        }

        public IEnumerator<double> GetEnumerator()
        {
            return ((IEnumerable<double>) _values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
