/*
 * Holds one feature description string, shared by the TSV and XML description types; ToString
 * returns it unchanged.
 */
namespace Percolator.Processing
{
    public class FeatureDescriptionInput
    {
        public FeatureDescriptionInput(string description)
        {
            Description = description;
        }

        public string Description { get; set; }

        public override string ToString()
        {
            return Description;
        }
    }
}
