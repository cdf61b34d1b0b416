/*
 * Writes unique residue pairs in seven columns that match Header: the two absolute positions, the
 * quoted protein names, their decoy flags and the score. Export applies the same q, decoy and
 * validity filter to Result.UniqueLinkedResiduePairs as the residue-pair format, then calls the
 * base WriteToFile. MEF shares one instance as this class, as a formatter, and as a
 * UniqueResiduePair formatter.
 */
using CrossLink.Core.Domain;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
	/// <summary>
	/// All three contracts resolve to one Shared instance.
	/// </summary>
	[Export]
	[Export(typeof(IExportFormatter))]
	[Export(typeof(IExportFormatter<UniqueResiduePair>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class XiViewSitesExport : BaseExport<UniqueResiduePair>
	{
		[ImportingConstructor]
		public XiViewSitesExport() : base(",", ";", "\n")
		{
			Name = "XiView-URP";
		}

		public override string Description
		{
			get
            {
				return "XiView friendly unique residue-pairs.";
			}
		}
		public override string Header
        {
			get
            {
				return
				string.Join(AttributeDelimiter,
					"AbsPos1",
					"AbsPos2",
					"Protein1",
					"Protein2",
					"Decoy1",
					"Decoy2",
					"Score"
					);
			}
		}

		/// <summary>
		/// A decoy flag of a protein that is not set is written as false.
		/// </summary>
		public override string Record(UniqueResiduePair site)
			=> string.Join(AttributeDelimiter,
				site.FirstSiteAbsolute,
				site.SecondSiteAbsolute,
				"\"" + site.FirstSiteProtein?.Name + "\"",
				"\"" + site.SecondSiteProtein?.Name + "\"",
				site.FirstSiteProtein?.IsDecoy ?? false,
				site.SecondSiteProtein?.IsDecoy ?? false,
				site.Score);

		/// <summary>
		/// Q must be strictly below qThreshold. The pair's own Decoy flag and IsValid are checked
		/// only when removeDecoys or removeRejects is set.
		/// </summary>
		public override void Export(Result result, string path, bool removeDecoys, bool removeRejects,
			double qThreshold)
			=> WriteToFile(result.UniqueLinkedResiduePairs.Where(s => s.Q < qThreshold && (!removeDecoys || !s.Decoy) && (!removeRejects || s.IsValid)), path);
	}
}
