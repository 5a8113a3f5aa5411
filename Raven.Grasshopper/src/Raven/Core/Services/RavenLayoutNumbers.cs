/*
 * Provides exact decimal rounding of doubles and compensated summation of sequences; the two
 * methods are independent.
 */
namespace Raven.Core.Services;

using System;
using System.Collections.Generic;
using System.Numerics;

internal static class RavenLayoutNumbers
{
    internal static double Round(double value, int digits)
    {
        if (digits < 0 || digits > 3) throw new ArgumentOutOfRangeException(nameof(digits));
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new System.FormatException("Non-finite layout coordinate.");

        // Splits the IEEE 754 double into an integer significand and a power of two, so value
        // times 10^digits becomes an exact fraction. Ties round to even, so 2.5 gives 2 and 0.125
        // at two digits gives 0.12. The sign bit is masked off and reapplied at the end.
        var bits = BitConverter.DoubleToInt64Bits(value);
        var exponent = (int)((bits >> 52) & 0x7ff);
        var mantissa = bits & 0xfffffffffffffL;
        var significand = new BigInteger(exponent == 0 ? mantissa : mantissa | (1L << 52));
        var twoExponent = exponent == 0 ? -1074 : exponent - 1023 - 52;
        var scale = BigInteger.Pow(10, digits);
        significand *= scale;
        var denominator = BigInteger.One;
        if (twoExponent >= 0) significand <<= twoExponent; else denominator <<= -twoExponent;
        var quotient = BigInteger.DivRem(significand, denominator, out var remainder);
        var half = (2 * remainder).CompareTo(denominator);
        if (half > 0 || (half == 0 && !quotient.IsEven)) quotient++;
        var result = (double)quotient / (double)scale;
        return value < 0 ? -result : result;
    }

    internal static double Sum(IEnumerable<double> values, double? integerCap = null)
    {
        var sum = 0.0;
        var compensation = 0.0;
        var seen = false;
        foreach (var value in values)
        {
            // Values above the cap are added as the cap, without compensation.
            if (integerCap is { } cap && value > cap) { sum += cap; continue; }
            if (!seen) { sum += value; seen = true; continue; }
            var next = sum + value;
            // Neumaier's compensation keeps the low-order bits lost by each addition, taken from
            // whichever operand is larger in magnitude.
            compensation += Math.Abs(sum) >= Math.Abs(value) ? sum - next + value : value - next + sum;
            sum = next;
        }
        // The compensation is applied only when it is nonzero and finite; an empty sequence
        // returns 0.
        return compensation == 0 || double.IsInfinity(compensation) || double.IsNaN(compensation) ? sum : sum + compensation;
    }
}
