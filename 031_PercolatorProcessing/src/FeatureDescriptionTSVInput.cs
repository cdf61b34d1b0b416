/*
 * Pairs a feature description with its default direction, already turned into the text that goes
 * into the TSV DefaultDirection row.
 */
using System;
using System.Globalization;

namespace Percolator.Processing
{
    public class FeatureDescriptionTSVInput
    {
        private readonly FeatureDescriptionInput _descriptionInput;

        public FeatureDescriptionTSVInput(string description) : this(description, 0.0)
        {
            
        }

        public FeatureDescriptionTSVInput(string description, double defaultDirection)
        {
            _descriptionInput = new FeatureDescriptionInput(description);

            // NaN or infinity becomes "-". Other values round to five decimals, so 0.333333333
            // gives "0.33333" and the default 0.0 gives "0".
            if (double.IsNaN(defaultDirection) || double.IsInfinity(defaultDirection))
                DefaultDirection = "-";
            else
                DefaultDirection = Math.Round(defaultDirection, 5).ToString(CultureInfo.InvariantCulture);
        }

        public string Description => _descriptionInput.Description;

        public string DefaultDirection { get; }
    }
}
