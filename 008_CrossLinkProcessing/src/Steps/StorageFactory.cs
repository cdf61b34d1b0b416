/*
 * Builds the concurrent maps used during library reduction and open-modification search. The
 * default factories return in-memory SafeDictionary instances, some with custom key comparers. The
 * MMF factories override the reduction, peptide and dimer maps to wrap named store tables. They
 * resolve the store through ServiceLocator when it was not injected, and clear each table before
 * returning it.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using CrossLink.Core.Domain;
using SelvaTor.Core.Utility;
using SelvaTor.Store;
using SelvaTor.Store.DataStructures;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Steps
{
    public class DefaultStorageFactory : ILibraryReductionStorageFactory
    {
        [Import]
        public IServiceLocator ServiceLocator { get; set; }

        public virtual IConcurrentDictionary<int, Peptide> NewPeptidesMap()
        {
            return new SafeDictionary<int, Peptide>();
        }

        public virtual IConcurrentDictionary<int, (Peptide, List<(double, double)>)> NewReductionMap()
        {
            return new SafeDictionary<int, (Peptide, List<(double, double)>)>();
        }

        public virtual IConcurrentDictionary<(int, int), short> NewSeenPairsMap()
        {
            return new SafeDictionary<(int, int), short>(PairComparer);
        }
        
        public virtual IConcurrentDictionary<CrossLinkPeptide, IList<double>> NewCandidatesMap()
        {
            return new SafeDictionary<CrossLinkPeptide, IList<double>>(XLPComparer);
        }
        
        /// <summary>
        /// The pair is treated as unordered, so (3, 5) and (5, 3) are equal. The hash is (23 + h1)
        /// XOR (23 + h2), since + binds tighter than ^, and XOR is symmetric, so both orders hash
        /// alike.
        /// </summary>
        public static GenericIEqualityComparer<(int, int)> PairComparer = new GenericIEqualityComparer<(int, int)>(
            x => 23 + x.Item1.GetHashCode() ^ 23 + x.Item2.GetHashCode(),
            // Equal.  Due to sorting both a,b and b,a==a,b. 
            (a, b) => ((a.Item1 == b.Item1 && a.Item2 == b.Item2) || (a.Item2 == b.Item1 && a.Item1 == b.Item2)));

        /// <summary>
        /// Candidates are the same key when their charged peptide keys match, and the hash uses
        /// that same key, so hash and equality agree.
        /// </summary>
        public static GenericIEqualityComparer<CrossLinkPeptide> XLPComparer = new GenericIEqualityComparer<CrossLinkPeptide>(
            a=> a.ChargedPeptideKey(true).GetHashCode(),
            (a, b) => a.ChargedPeptideKey(true) == b.ChargedPeptideKey(true));

    }
    
    
    
    

    public class MMFStorageFactory : DefaultStorageFactory, ILibraryReductionStorageFactory
    {
        public const string PeptideTableName = "PEPTIDE_TABLE";
        public const string SeenPairsTable = "SEEN_PAIRS_TABLE";
        public const string PSMTableName = "PSM_TABLE";
        public const string CandidateTableName = "XL_CANDIDATES_TABLE";

        [Import]
        public IStore Store { get; set; }

        /// <summary>
        /// Clearing means the returned map starts empty, even if the named table already held
        /// entries. The seen-pairs and candidates maps are not overridden, so they stay in memory
        /// with the comparers above.
        /// </summary>
        public override IConcurrentDictionary<int, (Peptide, List<(double, double)>)> NewReductionMap()
        {
            if (Store == null)
                Store = ServiceLocator.GetInstance<IStore>();
            StoreDictionary<int, (Peptide, List<(double, double)>)> table = new StoreDictionary<int, (Peptide, List<(double, double)>)>(Store.GetOrCreateTable<int>(PSMTableName));
            table.Clear();
            return table;
        }

        public override IConcurrentDictionary<int, Peptide> NewPeptidesMap()
        {
            if (Store == null)
                Store = ServiceLocator.GetInstance<IStore>();
            StoreDictionary<int, Peptide> table = new StoreDictionary<int, Peptide>(Store.GetOrCreateTable<int>(PeptideTableName));
            table.Clear();
            return table;
        }
    }
    
    public class DefaultOpenModStorageFactory : DefaultStorageFactory, IOpenModSearchStorageFactory
    {
        /// <summary>
        /// Equality compares all five items in order. The hash mixes all five too, so equal keys
        /// always hash alike.
        /// </summary>
        private static IEqualityComparer<(int, int, int, int, int)> _dimerComparer = new GenericIEqualityComparer<(int, int, int, int, int)>(
            t => t.Item1 ^ t.Item2 ^ t.Item4 ^ t.Item5 ^ (t.Item1 + t.Item3 + t.Item2),
            (a, b) => a.Item1 == b.Item1 && a.Item2 == b.Item2 && a.Item3 == b.Item3 && a.Item4 == b.Item4 && a.Item5 == b.Item5);


        public IConcurrentDictionary<(int, int, int, int, int), CrossLinkPeptide> NewDimerCache()
        {
            return new SafeDictionary<(int, int, int, int, int), CrossLinkPeptide>(_dimerComparer);
        }
    }
    public class MMFOpenModStorageFactory : MMFStorageFactory, IOpenModSearchStorageFactory
    {
        private static IEqualityComparer<(int, int, int, int, int)> _dimerComparer = new GenericIEqualityComparer<(int, int, int, int, int)>(
            t=>t.Item1 ^ t.Item2 ^ t.Item4 ^  t.Item5 ^ (t.Item1 + t.Item3 +  t.Item2),
            (a,b)=>a.Item1==b.Item1 && a.Item2==b.Item2 &&  a.Item3==b.Item3 &&  a.Item4==b.Item4 && a.Item5==b.Item5);

        public IConcurrentDictionary<(int, int, int, int, int), CrossLinkPeptide> NewDimerCache()
        {
            if (Store == null)
                Store = ServiceLocator.GetInstance<IStore>();
            // The dimer table gets the same five-item comparer as the in-memory cache, and is
            // cleared so each call starts empty.
            StoreDictionary<(int, int, int, int, int), CrossLinkPeptide> table = new StoreDictionary<(int, int, int, int, int), CrossLinkPeptide>(Store.GetOrCreateTable<(int, int, int, int, int)>("dimerCache", _dimerComparer));
            table.Clear();
            return table;
        }
    }
}
