/*
 * The handler signature that receives the sender and a SequenceFragmentClickedEventArgs.
 */
namespace ObriRia.UI.Controls
{
    public delegate void SequenceFragmentClickedHandler(object sender, SequenceFragmentClickedEventArgs e);
}
