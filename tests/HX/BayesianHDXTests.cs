using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using HXApp.Core.Domain;
using HXApp.Core.Utility;
using HXApp.Modules.Results;
using ObriRia.Core.Domain;
using SelvaTor.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.HX
{
    public class BayesianHDXTests
    {
        /// <summary>
        /// The Python library of the python3 on the PATH, as the README says to find it.
        /// </summary>
        private static string PythonLibrary()
        {
            var info = new ProcessStartInfo("python3", "-c \"import os, sysconfig; print(os.path.join(sysconfig.get_config_var('LIBDIR'), sysconfig.get_config_var('INSTSONAME')))\"") { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(info))
                return process.StandardOutput.ReadToEnd().Trim();
        }

        /// <summary>
        /// One peptide of residues 1-4, "APAA", labelled so long that every amide that exchanges
        /// holds a deuteron: residues 3 and 4 (the first two back-exchange), so its uptake of 2 is
        /// predicted exactly by any model, and each sampled model's score is its noise term alone.
        /// </summary>
        [Fact]
        public void ResidueSamplingScoresEachPeptideOnTheResiduesPastItsFirstTwo()
        {
            var directory = Path.Combine(Path.GetTempPath(), "hx-bayes-" + Guid.NewGuid().ToString("N"));
            try
            {
                HXApp.Modules.Results.Properties.Settings.Default.PythonDLLPath = PythonLibrary();
                var python = new PythonEngineService();
                SpinWait.SpinUntil(() => python.IsPythonReady, TimeSpan.FromMinutes(1));
                Assert.True(python.IsPythonReady, "Python did not start from " + HXApp.Modules.Results.Properties.Settings.Default.PythonDLLPath);

                var experiment = new Experiment("experiment", new ProjectBase(Path.Combine(directory, "project" + ProjectBase.FileExtension)), null);
                experiment.CreateDirectoryStructure();
                var protein = new Protein("protein", "APAAGSLLK");
                var state = new ProteinState("apo");
                var result = new Result("result", experiment);
                var peptide = new Peptide { Id = 1, Sequence = "APAA", Charge = 1, Protein = protein, AminoAcidStart = 1, AminoAcidStop = 4 };
                var run = new Run("a.mzML", "a.mzML", state, new Labeling(1e12, 100), experiment, null);
                result.RunResults.Add(new RunResult(peptide, run) { IsUsedInCalculation = true, FittedDeuteration = 2 });

                var residueResult = BayesianHDXUtility.Initialize(result, protein, state);
                BayesianHDXUtility.RunSingle(residueResult, 20);

                // Each line: score, noise level and the residues' log protection factors.
                var models = File.ReadAllLines(Path.Combine(residueResult.Location, residueResult.SimulationPaths.Single()))
                    .Select(line => line.Split(' ').Select(field => double.Parse(field, CultureInfo.InvariantCulture)).ToArray()).ToList();
                Assert.Equal(20, models.Count);
                Assert.All(models, model => Assert.InRange(model[0] - Math.Log(model[1]), -1e-3, 1e-3));
            }
            finally
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
        }
    }
}
