/*
 * Builds histogram-style data for plotting score distributions of aggregate matches, and merges
 * RTCountMap count tables. The two factory methods sort matches into named, colored series by
 * decoy status and validity. Each hit becomes a point (x, 1.0), so a chart can bin and sum counts,
 * and the factories then total the first target series at or above ScoreCutoff. SaveToFile writes
 * the whole object as JSON. ScoringCountData combines two count summaries by taking the larger
 * totals and summing counts that share a key, with a sequential and a parallel variant.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Media;

namespace CrossLink.Core.Domain
{
	/// <summary>
	/// IsReference makes DataContractSerializer write each instance once and refer to it by id
	/// elsewhere in the same graph.
	/// </summary>
	[DataContract(IsReference = true)]
	public class ScorePlottingData
	{
		[DataMember]
		public string Title { get; set; }
		[DataMember]
		public string XTitle { get; set; }
		[DataMember]
		public string YTitle { get; set; }
		[DataMember]
		public double ScoreCutoff { get; set; }
		[DataMember]
		public double HitsAboveCutoff { get; set; }
		/// <summary>
		/// Defaults to true for every instance, including those built by the factories, which never
		/// change it.
		/// </summary>
		[DataMember]
		public bool AddLineSeries { get; set; } = true;

		/// <summary>
		/// Each entry is (series name, points, color); the factories store points as (x value,
		/// 1.0), so summing Item2 over points gives a count.
		/// </summary>
		[DataMember]
		public IList<(string, IList<(double, double)>, Color)> SeriesCollection { get; set; }

		public ScorePlottingData(string title, string xTitle, string yTitle, IList<(string, IList<(double, double)>, Color)> seriesCollection)
		{
			Title = title;
			XTitle = xTitle;
			YTitle = yTitle;
			SeriesCollection = seriesCollection;
		}

		/// <summary>
		/// Serializes the whole object with Json.NET; an existing file at savePath is overwritten.
		/// </summary>
		public void SaveToFile(string savePath)
		{
			var str = JsonConvert.SerializeObject(this);
			File.WriteAllText(savePath, str);
		}

		/// <summary>
		/// The four series partition rrs by Decoy and IsValid, so every match lands in exactly one,
		/// with its x value taken from scoreSelector.
		/// </summary>
		public static ScorePlottingData CreateTargetDecoy<T>(List<T> rrs, string title, string xLabel, Func<T, double> scoreSelector)
			where T : IAggregateMatch
		{
			var rt = new ScorePlottingData(title,
				xLabel,
				"Count",
				new List<(string, IList<(double, double)>, Color)>
				{
						("Accepted Target", rrs.Where(rr => !rr.Decoy && rr.IsValid).Select(t => (scoreSelector(t), 1.0)).ToList(), Colors.Chartreuse),
						("Rejected Target", rrs.Where(rr => !rr.Decoy && !rr.IsValid).Select(t => (scoreSelector(t), 1.0)).ToList(), Colors.Indigo),

						("Accepted Decoy", rrs.Where(rr => rr.Decoy && rr.IsValid)
							.Select(t => (scoreSelector(t), 1.0)).ToList(), Colors.Crimson),
						("Rejected Decoy", rrs.Where(rr => rr.Decoy && !rr.IsValid)
							.Where(s => !s.IsValid)
							.Select(t => (scoreSelector(t), 1.0)).ToList(), Colors.Sienna)
				}
				);
			// FirstOrDefault picks Accepted Target, the first name containing "Target".
			// ScoreCutoff is still 0 here, so this counts accepted targets scoring at least 0:
			// scores -1, 0.5 and 2 give 2.
			rt.HitsAboveCutoff = rt.SeriesCollection.FirstOrDefault(s => s.Item1.Contains("Target")).Item2.Where(pt => pt.Item1 >= rt.ScoreCutoff).Sum(pt => pt.Item2);

			return rt;
		}

		/// <summary>
		/// Like CreateTargetDecoy, but falseSelector further splits targets into Target and
		/// Entrapment series; decoys for which falseSelector is true fall in no series at all.
		/// </summary>
		public static ScorePlottingData CreateGroundTruthAnnotated<T>(List<T> rrs, string title, string xLabel, Func<T, bool> falseSelector, Func<T, double> xSelector) where T: IAggregateMatch
		{
			var rt = new ScorePlottingData(title,
				xLabel,
				"Count",
				new List<(string, IList<(double, double)>, Color)>
				{
						("Accepted Target",rrs.Where(rr => !rr.Decoy && rr.IsValid && !falseSelector(rr)).Select(t => (xSelector(t), 1.0)).ToList(), Colors.Chartreuse),
						("Rejected Target", rrs.Where(rr => !rr.Decoy && !rr.IsValid && !falseSelector(rr)).Select(t => (xSelector(t), 1.0)).ToList(), Colors.Indigo),


						("Accepted Entrapment",rrs.Where(rr => !rr.Decoy && rr.IsValid && falseSelector(rr)).Select(t => (xSelector(t), 1.0)).ToList(), Colors.Coral),
						("Rejected Entrapment",rrs.Where(rr => !rr.Decoy && !rr.IsValid && falseSelector(rr))
							.Where(rr=>!rr.IsValid).Select(t => (xSelector(t), 1.0)).ToList(), Colors.Purple),



						("Accepted Decoy",rrs.Where(rr => rr.Decoy && rr.IsValid && !falseSelector(rr))
							.Select(t => (xSelector(t), 1.0)).ToList(), Colors.Crimson),
						 ("Rejected Decoy", rrs.Where(rr => rr.Decoy && !rr.IsValid && !falseSelector(rr))
						 .Where(s=>!s.IsValid)
						.Select(t => (xSelector(t), 1.0)).ToList(), Colors.Sienna)
				}
				);
			// Same total as in CreateTargetDecoy; Accepted Target comes first in the list, so
			// entrapment hits are not counted.
			rt.HitsAboveCutoff = rt.SeriesCollection.FirstOrDefault(s => s.Item1.Contains("Target")).Item2.Where(pt => pt.Item1 >= rt.ScoreCutoff).Sum(pt => pt.Item2);

			return rt;
		}

	}

	/// <summary>
	/// As a struct, copies share the same RTCountMap dictionary instance, because only the
	/// reference is copied.
	/// </summary>
	public struct ScoringCountData
	{
		public int Npeptides;
		public int Ndb;
		public IDictionary<double,int> RTCountMap;

		/// <summary>
		/// Npeptides and Ndb take the larger side rather than a sum, while counts under equal keys
		/// add: {1.5:2} merged with {1.5:3, 2.0:1} gives {1.5:5, 2.0:1}. Both maps must be
		/// non-null, and the result holds a new dictionary, leaving both inputs unchanged.
		/// </summary>
		public ScoringCountData Merge(ScoringCountData scd)
		{
			return new ScoringCountData
			{
				Npeptides = Math.Max(scd.Npeptides,this.Npeptides),
				Ndb = Math.Max(scd.Ndb,this.Ndb),
				RTCountMap = RTCountMap.Concat(scd.RTCountMap).GroupBy(kvp=>kvp.Key).ToDictionary(g=>g.Key,g=>g.Sum(kvp=>kvp.Value))
			};
		}
		/// <summary>
		/// Parallel form of Merge: pairs from both maps are first copied into a list, then each is
		/// added to the counter for its key, with GetOrAdd keeping one stored counter per key even
		/// when threads race. Keys are doubles compared exactly, so 1.5 and 1.5000001 stay
		/// separate.
		/// </summary>
		public ScoringCountData Merge(ParallelOptions po, ScoringCountData scd)
		{
			var newMap = new ConcurrentDictionary<double, ConcurrentCounter>();
			Parallel.ForEach(scd.RTCountMap.Concat(RTCountMap).ToList(), po, kvp =>
			{
				var cc = newMap.GetOrAdd(kvp.Key, k => new ConcurrentCounter());
				cc.Add(kvp.Value);
			});
			return new ScoringCountData
			{
				Npeptides = Math.Max(scd.Npeptides, Npeptides),
				Ndb = Math.Max(scd.Ndb, Ndb),
				RTCountMap = newMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Count)

			};
		}
	}
}
