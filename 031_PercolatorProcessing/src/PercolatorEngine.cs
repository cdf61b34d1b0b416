/*
 * Runs the external percolator program on TSV or XML input and turns its results into a
 * PercolatorOutput. Each public Execute overload builds an argument string from the engine
 * properties, sends the input lines through the internal Execute, and wraps stderr and stdout into
 * a log. It then parses the results and attaches the log. TSV results come from standard output,
 * while XML results are read back from a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using SelvaTor.Core;

namespace Percolator.Processing
{
    public class PercolatorEngine : ProcessEngine
    {
        public PercolatorEngine() 
        {
            // Sets the inherited TimeoutInMinutes to 1440, which is 24 hours.
            TimeoutInMinutes = 1440;
        }

        public double TrainingFalseDiscoveryRate { get; set; } = 0.01;
        public double TestFalseDiscoveryRate { get; set; } = 0.01;
        public int Verbosity { get; set; } = 2;

        
        public bool PerformProteinInferenceUsingFido { get; set; }
        public int FidoGridSearchDeph { get; set; }
        public string DecoyTextTag { get; set; } = "random";
        

        public PercolatorOutput Execute(PercolatorTSVInput input)
        {
            string output;
            string error;
            // Invariant formatting keeps decimal points, so the defaults give -F 0.01 -t 0.01 -v 2
            // -P "random" -d 0 -. When Fido inference is on, "-A " goes before -P. Quotes are
            // stripped from the tag so it cannot end its quoted argument.
            Execute(string.Format(CultureInfo.InvariantCulture, "-F {0} -t {1} -v {2} {3}-P \"{4}\" -d {5} - ",
                TrainingFalseDiscoveryRate, TestFalseDiscoveryRate, Verbosity, PerformProteinInferenceUsingFido ? "-A " : string.Empty, DecoyTextTag?.Replace("\"", string.Empty), FidoGridSearchDeph),
                input.ToTSV(), out output, out error);


            var log = "BEGIN ERROR" + Environment.NewLine +
                          error + Environment.NewLine +
                          "END ERROR" + Environment.NewLine +
                          "BEGIN OUTPUT" + Environment.NewLine +
                          output + Environment.NewLine +
                          "END OUTPUT";

            var percolatorOutput = PercolatorOutput.FromTSV(output);

            if (percolatorOutput != null)
                percolatorOutput.Log = log;

            return percolatorOutput;
        }


        public PercolatorOutput Execute(PercolatorXMLInput input)
        {
            // A GUID file name in the temp folder keeps separate runs from sharing an output file.
            // GetTempPath ends with a separator, so plain concatenation forms the path.
            var outputFilePath = Path.GetTempPath() + Guid.NewGuid() + ".xml";

            Execute(string.Format(CultureInfo.InvariantCulture, "-F \"{0}\" -t \"{1}\" -v \"{2}\" {3}-P \"{4}\" -d \"{5}\" -e -X \"{6}\"",
                TrainingFalseDiscoveryRate, TestFalseDiscoveryRate, Verbosity, PerformProteinInferenceUsingFido ? "-A " : string.Empty, DecoyTextTag?.Replace("\"", string.Empty), FidoGridSearchDeph, outputFilePath),
                input.ToXML(), out string output, out string error);

            var xmloutput = string.Empty;

            try
            {
                // A missing file raises FileNotFoundException, which is an IOException, and leaves
                // xmloutput empty for FromXML. If only the delete fails, the text already read is
                // kept.
                xmloutput = File.ReadAllText(outputFilePath);
                File.Delete(outputFilePath);
            }
            catch (IOException)
            {
                
            }

            var log = "BEGIN ERROR" + Environment.NewLine +
                      error + Environment.NewLine + 
                      "END ERROR" + Environment.NewLine + 
                      "BEGIN OUTPUT" + Environment.NewLine +
                      output + Environment.NewLine +
                      "END OUTPUT";

            var percolatorOutput = PercolatorOutput.FromXML(xmloutput);

            if (percolatorOutput != null)
                percolatorOutput.Log = log;

            return percolatorOutput;
        }



        /// <summary>
        /// Resolves the percolator setting (by default percolator.exe in "External Libraries")
        /// against this assembly's folder and runs it from the assembly folder.
        /// </summary>
        internal void Execute(string args, IEnumerable<string> stdIn, out string output, out string error)
        {
            var assemblyPath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(PercolatorEngine)).Location);
            // Path.Combine returns the setting unchanged when it is an absolute path, so a
            // relative or an absolute setting both work.
            Execute(Path.Combine(assemblyPath, Properties.Settings.Default.PercolatorPath), assemblyPath, args, stdIn,
                out output, out error);
        }
    }
}
