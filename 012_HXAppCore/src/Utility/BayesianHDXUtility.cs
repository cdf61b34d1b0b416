/*
 * Drives a Python script through Python.NET for per-residue analysis stored in ResidueResult
 * objects. Initialize creates a ResidueResult, writes its peptide deuteration CSV into the
 * result's Location folder, attaches it to the Result and saves. RunSingle and AnalyzeSingle each
 * load the script as a module and call one of its functions, then record what it produced and save
 * the Result again.
 */
using HXApp.Core.Domain;
using Python.Runtime;
using ObriRia.Core.Domain;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace HXApp.Core.Utility
{
  public static class BayesianHDXUtility
  {
    private static readonly string _moduleName = "bayesian_hdx";
    private static readonly string _modulePath = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(BayesianHDXUtility)).Location), "Python", "bayesian_hdx", "module.py");

    public static ResidueResult Initialize(Result result, Protein protein, ProteinState state)
    {
      ResidueResult residueResult = new ResidueResult(result, protein, state);

      WriteInitialDataFiles(residueResult);

      result.ResidueResults.Add(residueResult);
      result.Save();

      return residueResult;
    }

    public static void RunSingle(ResidueResult residueResult, int numSteps)
    {
      // A result that already has 2 runs gets run number 3, which becomes the "-r3" suffix below.
      int runNumber = residueResult.NumRuns + 1;

      using (Py.GIL()) //need to acquire PythonGIL if using background thread
      {
        // The script is re-read and recompiled on every call.
        dynamic module = PyModule.FromString(_moduleName, File.ReadAllText(_modulePath));
        module.run_single(
          residueResult.Protein.Name,
          residueResult.Protein.Sequence,
          residueResult.StateFileName,
          residueResult.InitialDataFile,
          residueResult.Location,
          numSteps);
      }

      // The Python side writes a fixed file name, so it is renamed per run to keep later runs from
      // overwriting it; File.Move throws if the target already exists.
      File.Move(
        Path.Combine(residueResult.Location, $"models_scores_sigmas-{residueResult.StateFileName}.dat"), 
        Path.Combine(residueResult.Location, $"models_scores_sigmas-{residueResult.StateFileName}-r{runNumber}.dat"));

      // Only the file name is stored, relative to Location.
      residueResult.SimulationPaths.Add($"models_scores_sigmas-{residueResult.StateFileName}-r{runNumber}.dat");
      residueResult.NumRuns = runNumber;
      residueResult.Result.Save();
    }

    public static void AnalyzeSingle(ResidueResult residueResult)
    {
      using (Py.GIL()) //need to acquire PythonGIL if using background thread
      {
        dynamic module = PyModule.FromString(_moduleName, File.ReadAllText(_modulePath));
        var result = module.analyze_single(residueResult.Location, residueResult.StateFileName);

        // Row 0 holds the average protection factors and row 1 the standard deviations.
        dynamic resultList = result.AsManagedObject(typeof(double[][]));

        residueResult.AverageProtectionFactors = new System.Collections.Generic.List<double>(resultList[0]);
        residueResult.StdProtectionFactors = new System.Collections.Generic.List<double>(resultList[1]);

        residueResult.Result.Save();
      }
    }

    private static void WriteInitialDataFiles(ResidueResult residueResult)
    {
      if (!Directory.Exists(residueResult.Location))
      {
        Directory.CreateDirectory(residueResult.Location);
      }

      StringBuilder sb = new StringBuilder();
      sb.AppendLine("peptide_seq,start_res,end_res,time,D_inc,score");

      // Uses only runs marked for calculation that match this state by name, plus peptides whose
      // protein is unset or matches by name.
      foreach (RunResult runResult in residueResult.Result.RunResults
        .Where(rr => rr.IsUsedInCalculation && rr.Run.ProteinState.Name == residueResult.State.Name && (rr.Peptide.Protein == null || rr.Peptide.Protein.Name == residueResult.Protein.Name)))
      {
        // Invariant culture keeps decimal points from turning into commas that would split CSV
        // columns; score is always 1.0.
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},1.0", runResult.Peptide.Sequence, runResult.Peptide.AminoAcidStart, runResult.Peptide.AminoAcidStop, runResult.Run.Labeling.LabelingTime, runResult.FittedDeuteration));
      }

      File.WriteAllText(residueResult.InitialDataFile, sb.ToString());
    }

  }
}
