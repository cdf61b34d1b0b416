/*
 * Writes one feature description as a single self-closing featureDescription XML line, using
 * FeatureDescriptionInput to hold the text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class FeatureDescriptionXMLInput : IInputXMLElement
    {
        private readonly FeatureDescriptionInput _descriptionInput;

        public FeatureDescriptionXMLInput(string description)
        {
            _descriptionInput = new FeatureDescriptionInput(description);
        }

        public string Description => _descriptionInput.Description;

        public IEnumerable<string> ToXML(int level)
        {
            // The indent is two spaces per level; ExperimentXMLInput calls this at its own level
            // plus two, inside the featureDescriptions wrapper.
            yield return string.Concat(Enumerable.Repeat("  ", level)) +
                         "<featureDescription name=\"" + Description + "\"/>";
        }
    }
}
