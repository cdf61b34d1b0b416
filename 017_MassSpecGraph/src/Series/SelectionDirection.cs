/*
 * Records a selection's drag direction, or None when there is none.
 */
namespace MassSpecGraph.Series
{
    public enum SelectionDirection
    {
        None,
        LeftToRight,
        RightToLeft
    }
}
