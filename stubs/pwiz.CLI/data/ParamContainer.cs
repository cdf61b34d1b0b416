// Stands in for the outside library ProteoWizard (pwiz.CLI.data): controlled-vocabulary and user
// parameters and the containers that hold them, as read from mzML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using pwiz.CLI.cv;

namespace pwiz.CLI.data
{
    /// <summary>
    /// A parameter's text value; numeric casts read it in the invariant culture, an empty value as
    /// 0.
    /// </summary>
    public sealed class CVParamValue
    {
        private readonly string _text;

        internal CVParamValue(string text)
        {
            _text = text ?? "";
        }

        private double Number
        {
            get { return _text.Length == 0 ? 0 : double.Parse(_text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        }

        public static implicit operator string(CVParamValue value)
        {
            return value._text;
        }

        public static explicit operator double(CVParamValue value)
        {
            return value.Number;
        }

        public static explicit operator int(CVParamValue value)
        {
            return (int) value.Number;
        }

        public override string ToString()
        {
            return _text;
        }
    }

    /// <summary>
    /// Converts a value to seconds by its unit; a value without unit is taken as seconds.
    /// </summary>
    internal static class TimeUnits
    {
        public static double ToSeconds(double value, CVID units)
        {
            switch (units)
            {
                case CVID.UO_minute:
                    return value * 60.0;
                case CVID.UO_millisecond:
                    return value / 1000.0;
                default:
                    return value;
            }
        }
    }

    public class CVParam
    {
        public CVParam()
            : this(CVID.CVID_Unknown, "", CVID.CVID_Unknown)
        {
        }

        internal CVParam(CVID cvid, string value, CVID units)
        {
            this.cvid = cvid;
            this.value = new CVParamValue(value);
            this.units = units;
        }

        public CVID cvid { get; }
        public CVParamValue value { get; }
        public CVID units { get; }

        public bool empty()
        {
            return cvid == CVID.CVID_Unknown;
        }

        public double timeInSeconds()
        {
            return TimeUnits.ToSeconds((double) value, units);
        }
    }

    public class UserParam
    {
        public UserParam()
            : this("", "", CVID.CVID_Unknown)
        {
        }

        internal UserParam(string name, string value, CVID units)
        {
            this.name = name ?? "";
            this.value = new CVParamValue(value);
            this.units = units;
        }

        public string name { get; }
        public CVParamValue value { get; }
        public CVID units { get; }

        public bool empty()
        {
            return name.Length == 0;
        }

        public double timeInSeconds()
        {
            return TimeUnits.ToSeconds((double) value, units);
        }
    }

    /// <summary>
    /// Holds the parameters of one mzML element, including those of the parameter groups it
    /// refers to.
    /// </summary>
    public class ParamContainer
    {
        public ParamContainer()
        {
            cvParams = new List<CVParam>();
            userParams = new List<UserParam>();
        }

        public IList<CVParam> cvParams { get; }
        internal IList<UserParam> userParams { get; }

        /// <summary>
        /// The first parameter of the term, or an empty one.
        /// </summary>
        public CVParam cvParam(CVID cvid)
        {
            return cvParams.FirstOrDefault(p => p.cvid == cvid) ?? new CVParam();
        }

        /// <summary>
        /// The first user parameter of the name, or an empty one.
        /// </summary>
        public UserParam userParam(string name)
        {
            return userParams.FirstOrDefault(p => p.name == name) ?? new UserParam();
        }

        internal bool hasCVParam(CVID cvid)
        {
            return cvParams.Any(p => p.cvid == cvid);
        }
    }
}
