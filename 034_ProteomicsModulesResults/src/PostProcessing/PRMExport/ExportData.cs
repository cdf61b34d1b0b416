/*
 * Holds a list of peptide identification wrappers, a result and a file name as settable
 * properties, with no logic.
 */
using System.Collections.Generic;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results.PostProcessing.PRMExport
{
    public class ExportData
    {
        public List<PeptideIdentificationWrapper> PeptideResults { get; set; }

        public Result Result { get; set; }


        public string FileName { get; set; }
    }
}
