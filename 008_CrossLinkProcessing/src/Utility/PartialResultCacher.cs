/*
 * Caches intermediate per-run results on disk so that a repeat analysis with the same settings can
 * resume from the latest finished stage. Initialize creates a new working directory under the
 * results location and writes a descriptor there that holds a hash of the routine steps and
 * protein set. It then reads that descriptor back. Next it scans the sibling directories: those
 * whose descriptor hash matches have their cache files moved into the new directory, and the rest
 * are cut down to the ten most recent. CachedRuns is the in-memory index, keyed by run source
 * identifier, that Write, Read, Contains, Remove and GetLatestAvailableStage all consult.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CrossLink.Processing.Utility
{
    public class PartialResultCacher
    {
        /// <summary>
        /// The declared order is used as a ranking: Read and GetLatestAvailableStage pick the stage
        /// with the largest integer value, so FinalRunResults outranks all others. Missing means
        /// nothing is cached.
        /// </summary>
        public enum PartialResultStage
        {
            Missing,
            PropagatedSlice,
            RunSlice,
            InitialSearch,
            PropagatedSearch,
            FinalRunResults
        };

        /// <summary>
        /// TransitionToNewEntry maps files back to stages by these suffixes, so each suffix must
        /// stay distinct. Missing has no entry, so it never maps to a file. A new dictionary is
        /// built on each access.
        /// </summary>
        private static Dictionary<PartialResultStage, string> Extensions => new Dictionary<PartialResultStage, string>
        {
            { PartialResultStage.RunSlice, ".slicegz" },
            { PartialResultStage.PropagatedSlice, ".psgz" },
            { PartialResultStage.InitialSearch, ".rungz" },
            { PartialResultStage.PropagatedSearch, ".propgz" },
            { PartialResultStage.FinalRunResults, ".rrsgz" }
        };

        private PartialResultDescriptor _description;

        public Experiment Experiment { get; private set; }

        public CrossLinkRoutineBase Routine { get; private set; }

        public string ResultsDirectory => Experiment.ResultsLocation;

        public string WorkingDirectory { get; private set; }

        public BackgroundWorker Worker { get; private set; }
        protected PartialResultDescriptor Description
        {
            get { return _description; }
            set { _description = value; }
        }

        protected ICacheReaderWriter CacheReaderWriter { get; private set; }

        protected virtual string DescriptorFileName => "description.json";

        /// <summary>
        /// Maps a run source identifier to the stages whose files sit in the working directory.
        /// TransitionToNewEntry fills it from file names without their extension, so a cached file
        /// is found again only when that name equals the identifier DeducePath used.
        /// </summary>
        protected Dictionary<string, HashSet<PartialResultStage>> CachedRuns { get; }

        /// <summary>
        /// Used for composition; Initialize must still be called before any other member is used.
        /// </summary>
        [ImportingConstructor]
        public PartialResultCacher()
        {
            CachedRuns = new Dictionary<string, HashSet<PartialResultStage>>();
            Worker = new BackgroundWorker();
        }

        public PartialResultCacher(BackgroundWorker bw, Experiment exp, CrossLinkRoutineBase routine, ICacheReaderWriter partialResultRW) : this()
        {
            Worker = bw;

            Initialize(exp, routine, partialResultRW);
        }

        /// <summary>
        /// The directory is named after the current file time. If a file or directory already has
        /// that name, a counter prefix is added and raised until a free name turns up, first 1_
        /// then 2_ and so on. The time is read again on each try.
        /// </summary>
        private string FindSuitableWorkingPath()
        {
            string path = Path.Combine(ResultsDirectory, $"{DateTime.Now.ToFileTime()}");
            if (!Directory.Exists(path) && !File.Exists(path)) return path;

            var c = 1;
            while (Directory.Exists(path) || File.Exists(path))
            {
                path = Path.Combine(ResultsDirectory, $"{c}_{DateTime.Now.ToFileTime()}");
                c++;
            }

            return path;
        }

        /// <summary>
        /// Worker must be set before this runs, because cancellation is checked throughout; the
        /// parameterless constructor assigns a default worker.
        /// </summary>
        public void Initialize(Experiment exp, CrossLinkRoutineBase routine, ICacheReaderWriter partialResultRW)
        {
            Experiment = exp;

            WorkingDirectory = FindSuitableWorkingPath();

            // Cancellation is checked between steps. A cancelled worker can leave the cacher
            // partly set up, for example without a reader-writer or routine if it stops here.
            if (!Directory.Exists(WorkingDirectory) && !Worker.CancellationPending)
            {
                Directory.CreateDirectory(WorkingDirectory);
            }

            if (Worker.CancellationPending) return;

            CacheReaderWriter = partialResultRW;
            Routine = routine;

            // The descriptor is written and then read back, so Description holds exactly what is
            // on disk. Init compares that against the other directories' descriptors.
            WriteDescriptor();

            if (Worker.CancellationPending) return;

            Description = ReadDescriptor();

            if (Worker.CancellationPending) return;


            // Init runs last because it needs Description and WorkingDirectory, and it leaves the
            // new directory out of its scan.
            Init();
        }

        /// <summary>
        /// Two cache directories are treated as compatible only when this string is equal. It
        /// covers the routine steps sorted by key, minus benchmark, meta-routine, entrapment and
        /// result-settings entries. It also covers a SHA-256 of the protein count plus the protein
        /// names ordered by sequence, and the routine type id. That JSON is hashed again with
        /// SHA-256, and the raw bytes are turned into text with the default encoding.
        /// </summary>
        protected virtual string Hash(CrossLinkRoutineBase routine)
        {
            var pr = new PersistedProcessingRoutine(routine);

            SHA256 sha = SHA256.Create();

            string proteins_hash = string.Join("_", Experiment.Proteins.OrderBy(p => p.Sequence).Select(p => p.Name.Trim()).ToArray());

            string hash;

            using (var sw = new StringWriter())
            {
                new JsonSerializer().Serialize(sw, new Dictionary<string, object>

                {
                    {"steps", pr.ProcessingSteps.OrderBy(s=>s.Key).Where(s=>!(s.Key.Contains("Benchmark") || s.Key.Contains("Meta-Routine")  || s.Key.Contains("Entrapment/Target Match Annotator")
                    || s.Key.Contains("Entrapment Database Provider")|| s.Key.Contains("Result Settings"))).ToList() },
                    {"proteins_hash", Encoding.Default.GetString(sha.ComputeHash(Encoding.UTF8.GetBytes($"{Experiment.Proteins.Count}_" + proteins_hash))) },
                    {"routine_info", pr.TypeId} 
                });

                hash = Encoding.Default.GetString(sha.ComputeHash(Encoding.UTF8.GetBytes(sw.GetStringBuilder().ToString().Trim())));
            }


            return hash;
        }

        public virtual string DeducePath(IRun run, PartialResultStage stage)
        {
            // The file name is the run's source identifier plus the stage extension, placed in the
            // working directory.
            return Path.Combine(WorkingDirectory, run.Source.Identifier + Extensions[stage]);
        }

        public virtual void Write(IEnumerable<RunResult> rrs, IRun run, PartialResultStage stage)
        {
            // Neither Missing nor an empty result set produces a file or a CachedRuns entry.
            if (stage == PartialResultStage.Missing) return;

            var results = rrs.ToList();
            if (!results.Any()) return;

            CacheReaderWriter.Write(results, DeducePath(run, stage));
            // The stage is recorded only after the reader-writer returns, so if writing throws,
            // the index is left unchanged.
            if (!CachedRuns.ContainsKey(run.Source.Identifier)) CachedRuns[run.Source.Identifier] = new HashSet<PartialResultStage>();
            CachedRuns[run.Source.Identifier].Add(stage);
        }

        public virtual void Remove(IRun run, PartialResultStage stage)
        {
            // The file is deleted and the stage is dropped from CachedRuns, so Contains no longer
            // reports it afterwards.
            if (!Contains(run, stage)) return;

            // The stage is dropped from the index before the delete. If the delete fails, the file
            // stays on disk but this cacher no longer reaches it.
            CachedRuns[run.Source.Identifier].Remove(stage);

            try
            {
                File.Delete(DeducePath(run, stage));
            }
            catch (Exception) { }
        }

        public virtual bool Contains(IRun source, PartialResultStage stage)
        {
            if (stage == PartialResultStage.Missing || !CachedRuns.ContainsKey(source.Source.Identifier) || !CachedRuns[source.Source.Identifier].Contains(stage)) return false;

            return true;
        }

        public virtual PartialResultStage GetLatestAvailableStage(IRun source)
        {
            // A run whose stage set was emptied by Remove also counts as Missing.
            if (!CachedRuns.ContainsKey(source.Source.Identifier)
                || !CachedRuns[source.Source.Identifier].Any()) return PartialResultStage.Missing;

            return (PartialResultStage)CachedRuns[source.Source.Identifier].Max(s => (int)s);
        }

        public virtual (List<RunResult>, PartialResultStage) Read(IRun run, bool restoreCollapsedData = false)
        {
            if (!CachedRuns.ContainsKey(run.Source.Identifier)) return (new List<RunResult>(), PartialResultStage.Missing);
            var stage = (PartialResultStage)CachedRuns[run.Source.Identifier].Max(prs => (int)prs);


            var result = (Read(run, stage, restoreCollapsedData), stage);
            if(result.Item1.Any()) CachedRuns[run.Source.Identifier].Add(stage);
            return result;
        }

        public virtual List<RunResult> Read(IRun run, PartialResultStage stage, bool restoreCollapsedData = false)
        {
            if (stage == PartialResultStage.Missing || !CachedRuns.ContainsKey(run.Source.Identifier) || !CachedRuns[run.Source.Identifier].Contains(stage)) return new List<RunResult>();

            var results = CacheReaderWriter.Read(DeducePath(run, stage));

            // Matched fragments are restored only when the caller asks for it and the list is
            // non-empty.
            if (restoreCollapsedData && results != null && results.Count > 0) RunResult.RestoreMatchedFragments(results, null);
            return results;
        }

        // check for cached info, and remove old entries if needed
        protected virtual void Init()
        {
            // Each failure path here just returns, leaving CachedRuns empty, so processing starts
            // without cached results.
            if (!Directory.Exists(ResultsDirectory))
                return;
            List<string> directories;
            try
            {
                directories = Directory
                    .EnumerateDirectories(ResultsDirectory)
                    .Where(d => d != WorkingDirectory).ToList();
                if (!directories.Any())
                    return;
            }
            catch (Exception)
            {
                return;
            }

            // Directories without a readable descriptor are ignored: they are neither adopted nor
            // evicted.
            var descriptors = directories
                .Select(dir => (dir, ReadDescriptor(dir)))
                .Where(t => t.Item2 != null)
                .ToDictionary(t => t.dir, t => t.Item2);

            if (!descriptors.Any()) return;

            if (Worker.CancellationPending) return;
            // Matching directories are merged and only non-matching ones go to eviction, so a
            // directory with the current hash is never deleted by the eviction step.
            TransitionToNewEntry(descriptors.Where(prd => prd.Value.Hash == Description.Hash));

            PerformLRUEvictions(descriptors.Where(prd => prd.Value.Hash != Description.Hash));
        }

        protected virtual void TransitionToNewEntry(IEnumerable<KeyValuePair<string, PartialResultDescriptor>> descriptors)
        {
            foreach (var desc_pair in descriptors)
            {
                if (desc_pair.Value.Hash != Description.Hash) continue;

                var extracted_paths = new List<string>();

                foreach (var file in Directory.EnumerateFiles(desc_pair.Key))
                {
                    // Only files with a known stage extension are registered and moved. Any other
                    // file stays behind, which makes the directory delete below fail.
                    if (file.EndsWith(DescriptorFileName))
                        continue;
                    foreach (var ext in Extensions)
                        if (file.EndsWith(ext.Value))
                        {
                            var run_filename = Path.GetFileNameWithoutExtension(file);
                            if (!CachedRuns.ContainsKey(run_filename))
                                CachedRuns[run_filename] = new HashSet<PartialResultStage>();
                            CachedRuns[run_filename].Add(ext.Key);

                            extracted_paths.Add(file);
                            break;
                        }
                }

                foreach (var file in extracted_paths)
                {
                    try
                    {
                        // When several matching directories hold the same file, the first copy
                        // moved in is kept and later copies are deleted.
                        if (!File.Exists(Path.Combine(WorkingDirectory, Path.GetFileName(file))))
                            File.Move(file, Path.Combine(WorkingDirectory, Path.GetFileName(file)));
                        else
                            File.Delete(file);
                    }
                    catch (Exception) { }
                }

                try
                {
                    File.Delete(Path.Combine(desc_pair.Key, DescriptorFileName));
                    Directory.Delete(desc_pair.Key);
                }
                catch (Exception) { }
            }
        }

        protected virtual void PerformLRUEvictions(IEnumerable<KeyValuePair<string, PartialResultDescriptor>> descriptors)
        {
            // Descriptors are pushed newest first, so the oldest sits on top of the stack. Popping
            // while more than ten remain removes the oldest directories. With 13 stale
            // directories, for example, the three oldest are deleted.
            var lru = new Stack<KeyValuePair<string, PartialResultDescriptor>>(
                descriptors.OrderByDescending(kvp => kvp.Value.Now)
            );

            while (lru.Count > 10)
            {
                var desc_pair = lru.Pop();
                // delete contents then the directory
                foreach (var file in Directory.EnumerateFiles(desc_pair.Key))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception) { }
                }
                try
                {
                    // This is a non-recursive delete, so it fails, silently, if any file above
                    // could not be removed.
                    Directory.Delete(desc_pair.Key);
                }
                catch (Exception) { }

            }
        }

        // write the descriptor file to indicate that this is a valid cache
        protected virtual void WriteDescriptor(string directory = null)
        {
            // Now records the creation time that PerformLRUEvictions uses to rank directories.
            var descriptor = new PartialResultDescriptor
            {
                Hash = Hash(Routine),
                Now = DateTime.Now
            };

            directory = directory ?? WorkingDirectory;

            if (Worker.CancellationPending) return;
            File.WriteAllText(Path.Combine(directory, DescriptorFileName),
                JsonConvert.SerializeObject(descriptor));
        }

        /// <summary>
        /// Returns null for a missing or unparsable descriptor, which Init treats as a directory
        /// that is not a cache.
        /// </summary>
        protected virtual PartialResultDescriptor ReadDescriptor(string directory = null)
        {
            try
            {
                return JsonConvert.DeserializeObject<PartialResultDescriptor>(File.ReadAllText(
                    Path.Combine(directory ?? WorkingDirectory, DescriptorFileName)));
            }
            catch (Exception) { }

            return null;
        }
    }
}
