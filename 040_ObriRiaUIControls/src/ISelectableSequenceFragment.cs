/*
 * Adds a settable IsSelected flag to the ISequenceFragment members.
 */
namespace ObriRia.UI.Controls
{
    public interface ISelectableSequenceFragment : ISequenceFragment
    {
        bool IsSelected { get; set; }
    }
}
