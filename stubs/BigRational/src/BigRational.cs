// Stands in for the BigRational library (an exact fraction of two BigIntegers); the library is not
// served here. Only the members the tree calls: conversions from int and double, conversion to
// double, subtraction and multiplication.
namespace System.Numerics
{
    /// <summary>
    /// An exact fraction Numerator / Denominator, kept in lowest terms with a positive denominator.
    /// </summary>
    public struct BigRational
    {
        private readonly BigInteger _numerator;
        private readonly BigInteger _denominator;

        private BigRational(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.IsZero)
            {
                throw new DivideByZeroException();
            }

            if (denominator.Sign < 0)
            {
                numerator = -numerator;
                denominator = -denominator;
            }

            var gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
            if (!gcd.IsOne && !gcd.IsZero)
            {
                numerator /= gcd;
                denominator /= gcd;
            }

            _numerator = numerator;
            _denominator = denominator;
        }

        /// <summary>
        /// The exact value of a finite double (a double is m * 2^e with integer m and e).
        /// </summary>
        public BigRational(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentException("The value must be finite.", nameof(value));
            }

            long bits = BitConverter.DoubleToInt64Bits(value);
            bool negative = bits < 0;
            int exponent = (int)((bits >> 52) & 0x7FF);
            long mantissa = bits & 0xFFFFFFFFFFFFFL;
            if (exponent == 0)
            {
                exponent = 1; // subnormal: no hidden bit
            }
            else
            {
                mantissa |= 1L << 52;
            }

            exponent -= 1075; // value = mantissa * 2^exponent
            BigInteger num = negative ? -mantissa : mantissa;
            this = exponent >= 0
                ? new BigRational(num * BigInteger.Pow(2, exponent), BigInteger.One)
                : new BigRational(num, BigInteger.Pow(2, -exponent));
        }

        // The default value (denominator 0) stands for zero.
        private BigInteger Numerator => _denominator.IsZero ? BigInteger.Zero : _numerator;

        private BigInteger Denominator => _denominator.IsZero ? BigInteger.One : _denominator;

        public static implicit operator BigRational(int value) => new BigRational(value, BigInteger.One);

        public static explicit operator BigRational(double value) => new BigRational(value);

        /// <summary>
        /// The nearest double: the quotient is taken with at least 64 significant bits, then scaled.
        /// </summary>
        public static explicit operator double(BigRational value)
        {
            var num = value.Numerator;
            var den = value.Denominator;
            if (num.IsZero)
            {
                return 0;
            }

            int shift = 64 - (int)Math.Floor(BigInteger.Log(BigInteger.Abs(num), 2) - BigInteger.Log(den, 2));
            var quotient = shift >= 0 ? (num << shift) / den : num / (den << -shift);
            double result = (double)quotient;
            // Scale by 2^-shift in steps that cannot overflow on their own.
            while (shift > 1000)
            {
                result *= Math.Pow(2, -1000);
                shift -= 1000;
            }

            while (shift < -1000)
            {
                result *= Math.Pow(2, 1000);
                shift += 1000;
            }

            return result * Math.Pow(2, -shift);
        }

        public static BigRational operator -(BigRational a, BigRational b) =>
            new BigRational(a.Numerator * b.Denominator - b.Numerator * a.Denominator, a.Denominator * b.Denominator);

        public static BigRational operator *(BigRational a, BigRational b) =>
            new BigRational(a.Numerator * b.Numerator, a.Denominator * b.Denominator);
    }
}
