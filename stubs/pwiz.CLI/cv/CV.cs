// Stands in for the outside library ProteoWizard (pwiz.CLI.cv): the controlled-vocabulary terms
// the tree and the mzML reader use, and their is-a relations.
using System.Collections.Generic;

namespace pwiz.CLI.cv
{
    /// <summary>
    /// PSI-MS terms carry their accession number as value (MS:1000511 is 1000511); unit-ontology
    /// terms carry 50000000 plus theirs (UO:0000010 is 50000010).
    /// </summary>
    public enum CVID
    {
        CVID_Unknown = -1,

        MS_scan_start_time = 1000016,
        MS_charge_state = 1000041,
        MS_collision_energy = 1000045,
        MS_centroid_spectrum = 1000127,
        MS_collision_induced_dissociation = 1000133,
        MS_electron_capture_dissociation = 1000250,
        MS_total_ion_current = 1000285,
        MS_beam_type_collision_induced_dissociation = 1000422,
        MS_ms_level = 1000511,
        MS_m_z_array = 1000514,
        MS_intensity_array = 1000515,
        MS_32_bit_integer = 1000519,
        MS_32_bit_float = 1000521,
        MS_64_bit_integer = 1000522,
        MS_64_bit_float = 1000523,
        MS_zlib_compression = 1000574,
        MS_no_compression = 1000576,
        MS_time_array = 1000595,
        MS_electron_transfer_dissociation = 1000598,
        MS_possible_charge_state = 1000633,
        MS_selected_ion_m_z = 1000744,
        MS_isolation_window_lower_offset = 1000828,
        MS_isolation_window_upper_offset = 1000829,
        MS_FAIMS_compensation_voltage = 1001581,
        MS_ion_mobility_drift_time = 1002476,
        MS_inverse_reduced_ion_mobility = 1002815,
        MS_ion_mobility_attribute = 1002892,

        UO_second = 50000010,
        UO_millisecond = 50000028,
        UO_minute = 50000031
    }

    public static class CV
    {
        private const int UnitOffset = 50000000;

        private static readonly Dictionary<CVID, CVID> Parents = new Dictionary<CVID, CVID>
        {
            { CVID.MS_ion_mobility_drift_time, CVID.MS_ion_mobility_attribute },
            { CVID.MS_inverse_reduced_ion_mobility, CVID.MS_ion_mobility_attribute },
            { CVID.MS_FAIMS_compensation_voltage, CVID.MS_ion_mobility_attribute }
        };

        /// <summary>
        /// True when child is the term parent or lies under it.
        /// </summary>
        public static bool cvIsA(CVID child, CVID parent)
        {
            for (var term = child; ; term = Parents[term])
            {
                if (term == parent)
                    return true;
                if (!Parents.ContainsKey(term))
                    return false;
            }
        }

        /// <summary>
        /// The term of an accession such as "MS:1000511" or "UO:0000031"; CVID_Unknown for any
        /// other.
        /// </summary>
        internal static CVID FromAccession(string accession)
        {
            if (string.IsNullOrEmpty(accession))
                return CVID.CVID_Unknown;
            var colon = accession.IndexOf(':');
            if (colon < 0 || !int.TryParse(accession.Substring(colon + 1), out var number))
                return CVID.CVID_Unknown;
            switch (accession.Substring(0, colon))
            {
                case "MS":
                    break;
                case "UO":
                    number += UnitOffset;
                    break;
                default:
                    return CVID.CVID_Unknown;
            }
            var cvid = (CVID) number;
            return System.Enum.IsDefined(typeof(CVID), cvid) ? cvid : CVID.CVID_Unknown;
        }
    }
}
