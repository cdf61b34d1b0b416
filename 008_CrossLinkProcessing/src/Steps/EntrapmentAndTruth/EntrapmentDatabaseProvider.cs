/*
 * A processing step that turns its persisted settings into the entrapment databases a search runs
 * against. The file list comes from the comma-separated names joined to the directory, or, when no
 * names are given, from every ".fasta" file in that directory. EntrapmentDatabases then yields an
 * optional blank (target-only) database, followed by one database per file, each built with the
 * same annotator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using CrossLink.Core.Domain;
using SelvaTor.Core.Processing;

namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    /// <summary>
    /// NonShared: each import gets its own instance, so settings on one provider do not carry over
    /// to another.
    /// </summary>
    [Export]
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class EntrapmentDatabaseProvider : ProcessingStepBase, IEntrapmentDatabaseProvider
    {
        /// <summary>
        /// Defaults to true, so a freshly created provider yields the target-only database.
        /// </summary>
        private bool _performUnentrapped = true;
        private string _entrapmentDBPaths = "";
        private string _entrapmentDBDirectory = "";

        [ImportingConstructor]
        public EntrapmentDatabaseProvider()
        {
            this.Name = "Entrapment Database Provider";
        }

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*Configure any entrapment databases to spike into the search database to help control for FDR estimation errors (note: search sensitivity decreases as a function of entrapment DB size).*

---

### **Perform un-entrapped iteration:** ###
When checked (or if no entrapment databases found), a search is performed using only the experimental (target) protein database (i.e. sans entrapment).

### **Entrapment Fasta Files (csv):** ###
Names of the entrapment fasta files (with extensions, e.g. ecoli.fasta) from the specified directory (see below: ""Path to Directory""). If no files are listed, all .fasta files found in the directory will be used.

### **Path to Directory:** ###
The absolute path to a directory containing .fasta files to be used as entrapment. The names of the included files are specified separately (see above: ""Entrapment Fasta Files"")
";
            }
        }


        [DisplayName("Perform un-entrapped iteration")]
        [PersistentParameter]
        public bool PerformNoEntrapmentIteration
        {
            get
            {
                return this._performUnentrapped;
            }

            set
            {
                this._performUnentrapped = value;
                this.NotifyPropertyChanged(() => this.PerformNoEntrapmentIteration);
            }
        }

        [DisplayName("Entrapment Fasta Files (csv)")]
        [PersistentParameter]
        public string EntrapmentDatabasePathsCSV
        {
            get
            {
                return this._entrapmentDBPaths;
            }

            set
            {
                this._entrapmentDBPaths = value;
                this.NotifyPropertyChanged(() => this.EntrapmentDatabasePathsCSV);
            }
        }

        [DisplayName("Path to Directory")]
        [PersistentParameter]
        public string EntrapmentDatabasesDirectory
        {
            get
            {
                return this._entrapmentDBDirectory;
            }

            set
            {
                this._entrapmentDBDirectory = value;
                this.NotifyPropertyChanged(() => this.EntrapmentDatabasesDirectory);
            }
        }

        [Browsable(false)]
        public IEnumerable<string> EntrapmentDatabaseFiles
        {
            get
            {
                // Returns null, not an empty sequence, when no names are listed;
                // EntrapmentDatabases relies on that null to fall back to scanning the directory.
                if (!string.IsNullOrWhiteSpace(this.EntrapmentDatabasePathsCSV))
                {
                    // Empty entries from stray commas are dropped, each name is trimmed and joined
                    // to the directory, and ".fasta" is appended only when there is no extension,
                    // so "ecoli, yeast.fa," with directory D gives D\ecoli.fasta and D\yeast.fa;
                    // the query runs again each time it is enumerated.
                    return this.EntrapmentDatabasePathsCSV.Split(',')
                        .Where(s => !string.IsNullOrEmpty(s) && !string.IsNullOrWhiteSpace(s))
                        .Select(x => Path.Combine(this.EntrapmentDatabasesDirectory, x.Trim()))
                        .Select(x => Path.HasExtension(x) ? x : x + ".fasta");
                }

                return null;
            }
        }

        /// <summary>
        /// An iterator, so the file list is resolved only when enumeration starts, and again on
        /// each new enumeration.
        /// </summary>
        public IEnumerable<IEntrapmentDatabase> EntrapmentDatabases(IEntrapmentDatabaseAnnotator annotator = null)
        {
            // The directory fallback matches the extension exactly and case-sensitively, so
            // "x.FASTA" and "x.fa" are skipped; an empty directory setting gives no files rather
            // than scanning anything.
            var files = this.EntrapmentDatabaseFiles?.ToList() ?? (string.IsNullOrWhiteSpace(this.EntrapmentDatabasesDirectory)
                ? new List<string>()
                : Directory.EnumerateFiles(this.EntrapmentDatabasesDirectory).Where(path => Path.GetExtension(path) == ".fasta").ToList());

            // With no files found, the blank database is yielded even when the un-entrapped option
            // is off, so the sequence always has at least one database.
            if (this.PerformNoEntrapmentIteration || files.Count == 0)
            {
                yield return new BlankEntrapmentDatabase(annotator);
            }

            foreach (var file in files)
            {
                // The database name is the file name without its extension; a null annotator lets
                // each database create its own protein annotator.
                var ed = new EntrapmentDatabase(Path.GetFileNameWithoutExtension(file), file, annotator);

                yield return ed;
            }
        }
    }
}
