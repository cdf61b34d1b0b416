/*
 * Holds three counts used in reduction scoring, namely possible fragments, matched peaks and
 * spectrum peaks, with each named property reading and writing one public short-named field.
 */
namespace CrossLink.Core.Domain {
    public struct ReductionScoringTuple {
        public int H;
        public int Y;
        public int V;

        public int NumPossibleFrags {
            get { return H; }
            set { H = value; }
        }

        public int NumMatchedPeaks {
            get { return Y; }
            set { Y = value; }
        }

        public int NumSpectrumPeaks {
            get { return V; }
            set { V = value; }
        }

        public ReductionScoringTuple(int h, int y, int v) {
            H = h;
            Y = y;
            V = v;
        }
    }
}
