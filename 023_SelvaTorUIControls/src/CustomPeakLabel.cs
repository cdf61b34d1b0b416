using MassSpecGraph.Series.Label;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// A peak label that shows the given text and carries the object it stands for.
    /// </summary>
    public class CustomPeakLabel : Peak
    {
        private readonly string _text;

        public CustomPeakLabel(double x, double y, string text, object data)
            : base(x, y)
        {
            _text = text;
            Data = data;
        }

        public object Data { get; set; }

        public override string Text
        {
            get { return _text; }
        }

        public override string ShortText
        {
            get { return _text; }
        }
    }
}
