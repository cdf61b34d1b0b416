/*
 * Groups fragment identifications for one peptide sequence by fragment number, with separate
 * unlabelled and labelled lists for each number. Callers add through AddFragment or its two
 * wrappers, then read back every fragment, one number's lists merged, or one number's labelled or
 * unlabelled list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLApp.Core.Domain;

namespace CLApp.Processing.Data
{
    internal class FragmentLabellingData
    {
        /// <summary>
        /// Keyed by fragment number; Item1 holds unlabelled and Item2 labelled identifications, and
        /// both lists exist as soon as a key is added.
        /// </summary>
        private readonly IDictionary<int, Tuple<IList<FragmentIdentification>, IList<FragmentIdentification>>> _data;

        public FragmentLabellingData(string peptideSequence)
        {
            _data = new Dictionary<int, Tuple<IList<FragmentIdentification>, IList<FragmentIdentification>>>();
            PeptideSequence = peptideSequence;
        }

        public string PeptideSequence { get; }

        public void AddUnlabelledFragment(FragmentIdentification fragment)
        {
            AddFragment(fragment, false);
        }

        public void AddLabelledFragment(FragmentIdentification fragment)
        {
            AddFragment(fragment, true);
        }

        public void AddFragment(FragmentIdentification fragment, bool isLabelled)
        {
            // The first fragment with a given number creates the pair of empty lists, so later
            // reads can use Item1 and Item2 without null checks.
            if (!_data.TryGetValue(fragment.Fragment.Number, out var data))
            {
                data = new Tuple<IList<FragmentIdentification>, IList<FragmentIdentification>>(
                    new List<FragmentIdentification>(),
                    new List<FragmentIdentification>());
                _data.Add(fragment.Fragment.Number, data);
            }

            if (isLabelled)
                data.Item2.Add(fragment);
            else
                data.Item1.Add(fragment);
        }

        public IList<FragmentIdentification> GetAllFragments()
        {
            var result = new List<FragmentIdentification>();
            // Order follows the dictionary's enumeration, with each number's unlabelled fragments
            // before its labelled ones; repeats are kept.
            foreach (var data in _data.Values)
            {
                result.AddRange(data.Item1);
                result.AddRange(data.Item2);
            }
            return result;
        }

        public IList<FragmentIdentification> GetFragments(int fragmentNumber)
        {
            return GetFragments(fragmentNumber, null);
        }

        public IList<FragmentIdentification> GetUnlabelledFragments(int fragmentNumber)
        {
            return GetFragments(fragmentNumber, false);
        }

        public IList<FragmentIdentification> GetLabelledFragments(int fragmentNumber)
        {
            return GetFragments(fragmentNumber, true);
        }

        private IList<FragmentIdentification> GetFragments(int fragmentNumber, bool? isLabelled = null)
        {
            // With a flag, the stored list itself is returned, not a copy; with no flag, Union
            // merges both lists and drops repeats by equality. An unknown number gives a new empty
            // list.
            if (_data.TryGetValue(fragmentNumber, out var data))
                if (isLabelled.HasValue)
                    return isLabelled.Value ? data.Item2 : data.Item1;
                else
                    return data.Item1.Union(data.Item2).ToList();
            return new List<FragmentIdentification>();
        }
    }
}
