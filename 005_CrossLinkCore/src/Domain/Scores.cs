/*
 * Holds triples of expectation values and does element-wise arithmetic on them at three nested
 * levels. A Scores pairs a Positive and a Shared ScoresComponent, each component holds five
 * ILinkedExpectationScores slots, and each slot holds E, Ea and Eb. Every operation at the upper
 * two levels forwards the same call to each child and returns a new object, so nothing is changed
 * in place. The concrete CrossLinkExpectationScores stores raw expectation values, reads them back
 * as clamped -ln scores, and does multiplication and division through those logs. ToMatrix and
 * ToArray flatten the values in a fixed order.
 */
using System;
using System.Linq;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// contains naive and advanced scores.
    /// To be used for results on a specific separation (ie all, simple, free, linked, best site) rather than on an entire modification group. Naive doesn't care.
    /// </summary>
    public class Scores
    {
        /// <summary>
        /// Component for true positives.
        /// </summary>
        public ScoresComponent Positive { get; set; }
        /// <summary>
        ///  Component for true positives that are shared across modification groups.
        /// </summary>
        public ScoresComponent Shared { get; set; }

        /// <summary>
        /// Positive and Shared start out null, because the class has no constructor. Both must be
        /// set on this instance and on x, or the call throws NullReferenceException. The same
        /// precondition holds for every arithmetic method below.
        /// </summary>
        public Scores Add(Scores x)
        {
            return new Scores
            {
                Positive = Positive.Add(x.Positive),
                Shared = Shared.Add(x.Shared)
            };
        }
        public Scores Add(double constant)
        {
            return new Scores
            {
                Positive = Positive.Add(constant),
                Shared = Shared.Add(constant)
            };
        }
        public Scores Subtract(Scores x)
        {
            return new Scores
            {
                Positive = Positive.Subtract(x.Positive),
                Shared = Shared.Subtract(x.Shared)
            };
        }
        public Scores Subtract(double constant)
        {
            return new Scores
            {
                Positive = Positive.Subtract(constant),
                Shared = Shared.Subtract(constant)
            };
        }
        /// <summary>
        /// Each E is multiplied in log space, with the clamping described on
        /// CrossLinkExpectationScores.Multiply.
        /// </summary>
        public Scores Multiply(Scores x)
        {
            return new Scores
            {
                Positive = Positive.Multiply(x.Positive),
                Shared = Shared.Multiply(x.Shared)
            };
        }
        public Scores Multiply(double constant)
        {
            return new Scores
            {
                Positive = Positive.Multiply(constant),
                Shared = Shared.Multiply(constant)
            };
        }
        /// <summary>
        /// Throws DivideByZeroException if any E, Ea or Eb in either of x's components is exactly
        /// zero.
        /// </summary>
        public Scores Divide(Scores x)
        {
            return new Scores
            {
                Positive = Positive.Divide(x.Positive),
                Shared = Shared.Divide(x.Shared)
            };
        }
        public Scores Divide(double constant)
        {
            return new Scores
            {
                Positive = Positive.Divide(constant),
                Shared = Shared.Divide(constant)
            };
        }

        /// <summary>
        /// Stores three raw expectation values E, Ea and Eb, which read back as Score, AlphaScore
        /// and BetaScore. Each starts at 1.0, the value whose score is 0. Every operation returns a
        /// new instance and writes its results through the guarding setters.
        /// </summary>
        public class CrossLinkExpectationScores : ILinkedExpectationScores
        {
            private double _e;
            public double E
            {
                get { return _e; }
                // NaN and ±Infinity are replaced with 1.0, the neutral value. Any arithmetic
                // result that overflows or becomes undefined is therefore stored as 1.0, never as
                // the bad value. Ea and Eb use the same guard.
                set { _e = double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value; }
            }

            private double _ea;

            public double Ea
            {
                get { return _ea; }
                set { _ea = double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value; }
            }

            private double _eb;

            public double Eb
            {
                get { return _eb; }
                set { _eb = double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value; }
            }
            /// <summary>
            /// Assigning through the setters means a fresh instance scores 0 on all three values.
            /// </summary>
            public CrossLinkExpectationScores()
            {
                E = 1.0;
                Ea = 1.0;
                Eb = 1.0;
            }

            public double Score
            {
                get
                {
                    // Returns -ln(E), clamped to 0 when E is 0, when E is above 1 (negative log),
                    // when E is negative (NaN), or when the result is infinite. For example, E =
                    // 0.01 gives 4.605, while E = 2 gives -0.693, which is returned as 0.
                    if (E.CompareTo(0.0) == 0)
                        return 0.0;
                    var val = -Math.Log(E);
                    if (val < 0 || double.IsNaN(val) || double.IsInfinity(val))
                        return 0.0;
                    return val;
                }
                // Inverse of the getter: a Score of 3 stores E = e^-3 ≈ 0.0498. A negative score
                // stores an E above 1, which the getter then reads back as 0.
                set { E = Math.Exp(-value); }
            }

            /// <summary>
            /// AlphaScore and BetaScore repeat the Score conversion for Ea and Eb, with the same
            /// clamping and the same inverse setter.
            /// </summary>
            public double AlphaScore
            {
                get
                {
                    if (Ea.CompareTo(0.0) == 0)
                        return 0.0;
                    var val = -Math.Log(Ea);
                    if (val < 0 || double.IsNaN(val)|| double.IsInfinity(val))
                        return 0.0;
                    return val;
                }
                set
                {
                    Ea = Math.Exp(-value);
                }
            }

            public double BetaScore
            {
                get
                {
                    if (Eb.CompareTo(0.0) == 0)
                        return 0.0;
                    var val = -Math.Log(Eb);
                    if (val < 0 || double.IsNaN(val) || double.IsInfinity(val))
                        return 0.0;
                    return val;
                }
                set
                {
                    Eb = Math.Exp(-value);
                }
            }

            /// <summary>
            /// LogE reads back -Score, which is ln(E) only for E in (0, 1] and 0 otherwise. Its
            /// setter writes E = e^value without clamping. For example, E = 0.5 gives LogE =
            /// -0.693, but E = 3 gives LogE = 0. The log-space Multiply and Divide below depend on
            /// this. The interface exposes only the getters, so the setters work only on this
            /// concrete type.
            /// </summary>
            public double LogE { get { return -Score; } set { E = Math.Exp(value); } }
            public double LogEa { get { return -AlphaScore; } set { Ea = Math.Exp(value); } }
            public double LogEb { get { return -BetaScore; } set { Eb = Math.Exp(value); } }

            /// <summary>
            /// Smaller and larger of the two clamped per-side scores. For example, Ea = 0.1 and Eb
            /// = 0.5 give a Min of 0.693 and a Max of 2.303.
            /// </summary>
            public double MinPeptideScore { get { return Math.Min(AlphaScore, BetaScore); } }
            public double MaxPeptideScore { get { return Math.Max(AlphaScore, BetaScore); } }

            /// <summary>
            /// Takes the larger raw expectation in each slot, which is the lower or equal score.
            /// Min below takes the smaller raw value, i.e. the higher or equal score.
            /// </summary>
            public ILinkedExpectationScores Max(ILinkedExpectationScores x)
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Max(E, x.E),
                    Ea = Math.Max(Ea, x.Ea),
                    Eb = Math.Max(Eb, x.Eb)
                };
            }
            public ILinkedExpectationScores Min(ILinkedExpectationScores x)
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Min(E, x.E),
                    Ea = Math.Min(Ea, x.Ea),
                    Eb = Math.Min(Eb, x.Eb)
                };
            }

            /// <summary>
            /// Adds raw expectation values slot by slot. Any NaN or Infinity in x is mapped to 1.0
            /// first, which matters when x's values were not stored through guarding setters. The
            /// sum then passes through this type's setters again.
            /// </summary>
            public ILinkedExpectationScores Add(ILinkedExpectationScores x)
            {
                return new CrossLinkExpectationScores
                {
                    E = E + (double.IsNaN(x.E) || double.IsInfinity(x.E) ? 1.0 : x.E),
                    Ea = Ea + (double.IsNaN(x.Ea) || double.IsInfinity(x.Ea) ? 1.0 : x.Ea),
                    Eb = Eb + (double.IsNaN(x.Eb) || double.IsInfinity(x.Eb) ? 1.0 : x.Eb)
                };
            }

            /// <summary>
            /// Uses the same screening as Add. Results may be zero or negative, and Score reads
            /// both as 0.
            /// </summary>
            public ILinkedExpectationScores Subtract(ILinkedExpectationScores x)
            {
                return new CrossLinkExpectationScores
                {
                    E = E - (double.IsNaN(x.E) || double.IsInfinity(x.E) ? 1.0 : x.E),
                    Ea = Ea - (double.IsNaN(x.Ea) || double.IsInfinity(x.Ea) ? 1.0 : x.Ea),
                    Eb = Eb - (double.IsNaN(x.Eb) || double.IsInfinity(x.Eb) ? 1.0 : x.Eb)
                };
            }

            public ILinkedExpectationScores Multiply(ILinkedExpectationScores x)
            {
                var val = new CrossLinkExpectationScores();
                // Multiplies in log space as exp(LogE + x.LogE). A zero on either side yields 0
                // directly, because LogE of 0 reads as 0 and would otherwise act like a factor of
                // 1. Since LogE clamps, any factor above 1 or below 0 counts as 1. For example,
                // 0.2 × 0.5 gives e^(-1.609-0.693) = 0.1, but 2 × 0.5 gives 0.5.
                val.E = x.E.CompareTo(0.0) !=0 && E.CompareTo(0.0) !=0 ? Math.Exp(LogE + x.LogE) : 0.0;
                val.Ea = x.Ea.CompareTo(0.0) != 0 && Ea.CompareTo(0.0) != 0 ? Math.Exp(LogEa + x.LogEa) : 0.0;
                val.Eb = x.Eb.CompareTo(0.0) != 0 && Eb.CompareTo(0.0) != 0 ? Math.Exp(LogEb + x.LogEb) : 0.0;

                return val;
            }

            public ILinkedExpectationScores Divide(ILinkedExpectationScores x)
            {
                // Comparing against double.Epsilon, the smallest positive double, means only an
                // exact zero in any of x's three values throws. The checks run before any log
                // arithmetic.
                if (Math.Abs(x.E) < double.Epsilon)
                    throw new DivideByZeroException("divisor.E was 0");
                if (Math.Abs(x.Ea) < double.Epsilon)
                    throw new DivideByZeroException("divisor.AlphaE was 0");
                if (Math.Abs(x.Eb) < double.Epsilon)
                    throw new DivideByZeroException("divisor.BetaE was 0");

                // Divides in log space as E = exp(LogE - x.LogE), so 0.1 / 0.5 gives
                // e^(-2.303+0.693) = 0.2. The clamping of LogE applies to both operands, as in
                // Multiply.
                return new CrossLinkExpectationScores
                {
                    LogE = LogE - x.LogE,
                    LogEa = LogEa - x.LogEa,
                    LogEb = LogEb - x.LogEb
                };
            }
            /// <summary>
            /// A plain sum on raw values with no screening of the constant. A NaN or infinite
            /// result still becomes 1.0 through the setter.
            /// </summary>
            public ILinkedExpectationScores Add(double constant)
            {
                return new CrossLinkExpectationScores
                {
                    E = constant + E,
                    Ea = constant + Ea,
                    Eb = constant + Eb
                };
            }

            public ILinkedExpectationScores Subtract(double constant)
            {
                return new CrossLinkExpectationScores
                {
                    E = E - constant,
                    Ea = Ea - constant,
                    Eb = Eb - constant
                };
            }
            public ILinkedExpectationScores Multiply(double constant)
            {
                // A zero constant short-circuits to all-zero expectations, because ln 0 is
                // -Infinity.
                if (Math.Abs(constant).CompareTo(0.0) == 0)
                {
                    return new CrossLinkExpectationScores
                    {
                        E = 0.0,
                        Ea = 0.0,
                        Eb = 0.0
                    };
                }
                // Otherwise scales in log space as ln(c) + LogE. For example, c = 3 and E = 0.2
                // give e^(1.099-1.609) = 0.6. Math.Log(constant) is evaluated once per slot.
                return new CrossLinkExpectationScores
                {
                    LogE = Math.Log(constant) + LogE,
                    LogEa = Math.Log(constant) + LogEa,
                    LogEb = Math.Log(constant) + LogEb,
                };
            }
            /// <summary>
            /// Throws on an exact zero, then scales down in log space. For example, E = 0.6 and c =
            /// 3 give e^(-0.511-1.099) = 0.2.
            /// </summary>
            public ILinkedExpectationScores Divide(double constant)
            {
                if (Math.Abs(constant).CompareTo(0.0) == 0)
                    throw new DivideByZeroException("scores divisor was 0.");

                return new CrossLinkExpectationScores
                {
                    LogE = LogE - Math.Log(constant),
                    LogEa = LogEa - Math.Log(constant),
                    LogEb = LogEb - Math.Log(constant)
                };
            }

            /// <summary>
            /// Writes each raw value into the LogE setter, so each slot of the result holds e^E;
            /// for example, E = 0.5 becomes 1.649. It reads the unclamped E, not LogE.
            /// </summary>
            public ILinkedExpectationScores Exp()
            {
                return new CrossLinkExpectationScores
                {
                    LogE = E,
                    LogEa = Ea,
                    LogEb = Eb
                };
            }

            /// <summary>
            /// Stores the natural log of each raw value as the new expectation. For E in (0, 1) the
            /// result is negative. E = 0 gives -Infinity and a negative E gives NaN, and the setter
            /// turns both into 1.0.
            /// </summary>
            public ILinkedExpectationScores Log()
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Log(E),
                    Ea = Math.Log(Ea),
                    Eb = Math.Log(Eb)
                };
            }
            /// <summary>
            /// Negative values give NaN, which the setter stores as 1.0.
            /// </summary>
            public ILinkedExpectationScores Sqrt()
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Sqrt(E),
                    Ea = Math.Sqrt(Ea),
                    Eb = Math.Sqrt(Eb)
                };
            }
            public ILinkedExpectationScores Abs()
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Abs(E),
                    Ea = Math.Abs(Ea),
                    Eb = Math.Abs(Eb)
                };
            }
            /// <summary>
            /// Raises each slot to the matching slot of the exponent. NaN or infinite results
            /// become 1.0.
            /// </summary>
            public ILinkedExpectationScores Pow(ILinkedExpectationScores exponent)
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Pow(E, exponent.E),
                    Ea = Math.Pow(Ea, exponent.Ea),
                    Eb = Math.Pow(Eb, exponent.Eb),
                };
            }

            public ILinkedExpectationScores Pow(double exponent)
            {
                return new CrossLinkExpectationScores
                {
                    E = Math.Pow(E, exponent),
                    Ea = Math.Pow(Ea, exponent),
                    Eb = Math.Pow(Eb, exponent),
                };
            }
            /// <summary>
            /// Raw values in the fixed column order E, Ea, Eb; ScoresComponent.ToMatrix relies on
            /// this order.
            /// </summary>
            public double[] ToArray()
            {
                return new[] { E, Ea, Eb };
            }
        }
        /// <summary>
        /// Five parallel expectation triples, one for each separation named by its properties.
        /// Every operation applies the same call to all five slots and returns a new component.
        /// </summary>
        public class ScoresComponent
        {
            /// <summary>
            /// Fills every slot with a default triple of 1.0s, so no slot starts null. The object
            /// initializers in the methods below run after this constructor and overwrite all five
            /// slots.
            /// </summary>
            public ScoresComponent()
            {
                All = new CrossLinkExpectationScores();
                Simple = new CrossLinkExpectationScores();
                Free = new CrossLinkExpectationScores();
                Linked = new CrossLinkExpectationScores();
                BestSite = new CrossLinkExpectationScores();
            }
            /// <summary>
            /// Scores for the entire separation.
            /// </summary>
            public ILinkedExpectationScores All { get; set; }
            public ILinkedExpectationScores Simple { get; set; }
            /// <summary>
            /// Scores for false linked (free fragments) psms.
            /// </summary>
            public ILinkedExpectationScores Free { get; set; }
            /// <summary>
            /// Scores for the true crosslinked psms.
            /// </summary>
            public ILinkedExpectationScores Linked { get; set; }
            /// <summary>
            /// scores for only the best site combination for the "all" category.
            /// </summary>
            public ILinkedExpectationScores BestSite { get; set; }

            public ScoresComponent Max(ScoresComponent x)
            {
                return new ScoresComponent
                {
                    All = All.Max(x.All),
                    Simple = Simple.Max(x.Simple),
                    Free = Free.Max(x.Free),
                    Linked = Linked.Max(x.Linked),
                    BestSite = BestSite.Max(x.BestSite)
                };
            }
            public ScoresComponent Add(ScoresComponent x)
            {
                return new ScoresComponent
                {
                    All = All.Add(x.All),
                    Simple = Simple.Add(x.Simple),
                    Free = Free.Add(x.Free),
                    Linked = Linked.Add(x.Linked),
                    BestSite = BestSite.Add(x.BestSite)
                };
            }
            public ScoresComponent Add(double constant)
            {
                return new ScoresComponent
                {
                    All = All.Add(constant),
                    Simple = Simple.Add(constant),
                    Free = Free.Add(constant),
                    Linked = Linked.Add(constant),
                    BestSite = BestSite.Add(constant)
                };
            }

            public ScoresComponent Subtract(ScoresComponent x)
            {
                return new ScoresComponent
                {
                    All = All.Subtract(x.All),
                    Simple = Simple.Subtract(x.Simple),
                    Free = Free.Subtract(x.Free),
                    Linked = Linked.Subtract(x.Linked),
                    BestSite = BestSite.Subtract(x.BestSite)
                };
            }
            public ScoresComponent Subtract(double constant)
            {
                return new ScoresComponent
                {
                    All = All.Subtract(constant),
                    Simple = Simple.Subtract(constant),
                    Free = Free.Subtract(constant),
                    Linked = Linked.Subtract(constant),
                    BestSite = BestSite.Subtract(constant)
                };
            }
            public ScoresComponent Multiply(ScoresComponent x)
            {
                return new ScoresComponent
                {
                    All = All.Multiply(x.All),
                    Simple = Simple.Multiply(x.Simple),
                    Free = Free.Multiply(x.Free),
                    Linked = Linked.Multiply(x.Linked),
                    BestSite = BestSite.Multiply(x.BestSite)
                };
            }
            public ScoresComponent Multiply(double constant)
            {
                return new ScoresComponent
                {
                    All = All.Multiply(constant),
                    Simple = Simple.Multiply(constant),
                    Free = Free.Multiply(constant),
                    Linked = Linked.Multiply(constant),
                    BestSite = BestSite.Multiply(constant)
                };
            }

            /// <summary>
            /// An exact zero in any of x's fifteen values throws DivideByZeroException from the
            /// slot that holds it, so no partial component is returned.
            /// </summary>
            public ScoresComponent Divide(ScoresComponent x)
            {
                return new ScoresComponent
                {
                    All = All.Divide(x.All),
                    Simple = Simple.Divide(x.Simple),
                    Free = Free.Divide(x.Free),
                    Linked = Linked.Divide(x.Linked),
                    BestSite = BestSite.Divide(x.BestSite)
                };
            }

            public ScoresComponent Divide(double constant)
            {
                return new ScoresComponent
                {
                    All = All.Divide(constant),
                    Simple = Simple.Divide(constant),
                    Free = Free.Divide(constant),
                    Linked = Linked.Divide(constant),
                    BestSite = BestSite.Divide(constant)
                };
            }

            public ScoresComponent Pow(ScoresComponent exponent)
            {
                return new ScoresComponent
                {
                    All = All.Pow(exponent.All),
                    Simple = Simple.Pow(exponent.Simple),
                    Free = Free.Pow(exponent.Free),
                    Linked = Linked.Pow(exponent.Linked),
                    BestSite = BestSite.Pow(exponent.BestSite)
                };
            }

            public ScoresComponent Pow(double exponent)
            {
                return new ScoresComponent
                {
                    All = All.Pow(exponent),
                    Simple = Simple.Pow(exponent),
                    Free = Free.Pow(exponent),
                    Linked = Linked.Pow(exponent),
                    BestSite = BestSite.Pow(exponent)
                };
            }

            public ScoresComponent Exp()
            {
                return new ScoresComponent
                {
                    All = All.Exp(),
                    Simple = Simple.Exp(),
                    Free = Free.Exp(),
                    Linked = Linked.Exp(),
                    BestSite = BestSite.Exp()
                };
            }

            public ScoresComponent Log()
            {
                return new ScoresComponent
                {
                    All = All.Log(),
                    Simple = Simple.Log(),
                    Free = Free.Log(),
                    Linked = Linked.Log(),
                    BestSite = BestSite.Log()
                };
            }

            public ScoresComponent Abs()
            {
                return new ScoresComponent
                {
                    All = All.Abs(),
                    Simple = Simple.Abs(),
                    Free = Free.Abs(),
                    Linked = Linked.Abs(),
                    BestSite = BestSite.Abs()
                };
            }

            /// <summary>
            /// Flattens ToMatrix row by row into fifteen values at index row × 3 + column. For
            /// example, Linked (row 3) Eb (column 2) lands at index 11.
            /// </summary>
            public double[] ToArray()
            {
                return
                    ToMatrix()
                    .SelectMany(r => r)
                    .ToArray();
            }

            /// <summary>
            /// Rows come in the order All, Simple, Free, Linked, BestSite, and each row is [E, Ea,
            /// Eb].
            /// </summary>
            public double[][] ToMatrix()
            {
                return new[] { All.ToArray(), Simple.ToArray(), Free.ToArray(), Linked.ToArray(), BestSite.ToArray() };
            }
        }

        /// <summary>
        /// Contract for one expectation triple; every operation returns a new instance. Unlike the
        /// concrete class, it declares LogE, LogEa and LogEb read-only and has no Min. Code holding
        /// only the interface therefore cannot set log values or call Min.
        /// </summary>
        public interface ILinkedExpectationScores
        {
            double E { get; set; }
            double Ea { get; set; }
            double Eb { get; set; }

            double Score { get; set; }
            double AlphaScore { get; set; }
            double BetaScore { get; set; }
            double LogE { get; }
            double LogEa { get; }
            double LogEb { get; }

            double MinPeptideScore { get; }
            double MaxPeptideScore { get; }

            ILinkedExpectationScores Max(ILinkedExpectationScores x);
            ILinkedExpectationScores Add(ILinkedExpectationScores x);
            ILinkedExpectationScores Subtract(ILinkedExpectationScores x);
            ILinkedExpectationScores Multiply(ILinkedExpectationScores x);
            ILinkedExpectationScores Divide(ILinkedExpectationScores x);
            ILinkedExpectationScores Pow(ILinkedExpectationScores exponent);

            ILinkedExpectationScores Add(double constant);
            ILinkedExpectationScores Subtract(double constant);
            ILinkedExpectationScores Multiply(double constant);
            ILinkedExpectationScores Divide(double constant);
            ILinkedExpectationScores Pow(double exponent);

            ILinkedExpectationScores Abs();
            ILinkedExpectationScores Exp();
            ILinkedExpectationScores Log();
            ILinkedExpectationScores Sqrt();

            double[] ToArray();
        }
    }
}
