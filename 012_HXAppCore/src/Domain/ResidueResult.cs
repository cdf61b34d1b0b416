/*
 * Records one residue-level result for a protein state, holding protection-factor lists, a run
 * count and simulation paths. Its file locations are derived from the parent Result's location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;

namespace HXApp.Core.Domain
{
    [DataContract(IsReference = true)]
    public class ResidueResult
    {
        public ResidueResult(Result result, Protein protein, ProteinState state)
        {
            this.Result = result;
            this.Protein = protein;
            this.State = state;
            // Name is built from the local creation time, with dots in the time part, and Location
            // uses Name as a directory name. Two results created in the same second therefore get
            // the same Name and folder.
            this.Date = DateTime.Now;
            this.Name = "Residue Result - " + this.Date.ToString("yyyy-MM-dd HH.mm.ss");
            this.NumRuns = 0;
            this.AverageProtectionFactors = new List<double>();
            this.StdProtectionFactors = new List<double>();
            this.SimulationPaths = new List<string>();
        }

        [DataMember]
        public Result Result { get; private set; }

        [DataMember]
        public DateTime Date { get; private set; }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public ProteinState State { get; private set; }

        [DataMember]
        public Protein Protein { get; private set; }

        [DataMember]
        public int NumRuns { get; set; }

        [DataMember]
        public List<double> AverageProtectionFactors { get; set; }

        [DataMember]
        public List<double> StdProtectionFactors { get; set; }

        [DataMember]
        public List<String> SimulationPaths { get; private set; }

        /// <summary>
        /// Gives the directory beside the parent Result's file: Result.Location's folder joined
        /// with Name. It needs Result and its Location to be set.
        /// </summary>
        public string Location
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(this.Result.Location), this.Name);
            }
        }

        public string StateFileName
        {
            get
            {
                return FileHelper.GetSafeFileName(this.State.Name);
            }
        }

        /// <summary>
        /// Builds a path inside Location of the form data_&lt;state&gt;.dat, after passing the
        /// state name through FileHelper.GetSafeFileName.
        /// </summary>
        public string InitialDataFile
        {
            get
            {
                return Path.Combine(this.Location, "data_" + this.StateFileName + ".dat");
            }
        }
    }
}
