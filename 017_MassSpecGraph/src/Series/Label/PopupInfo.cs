/*
 * Pairs an info type with a value for a label's optional popup details; both properties stay
 * settable.
 */
namespace MassSpecGraph.Series.Label
{
    public class PopupInfo
    {
        public string InfoType { get; set; }
        public string Value { get; set; }
        public PopupInfo(string infoType, string value)
        {
            this.InfoType = infoType;
            this.Value = value;
        }
    }
}
