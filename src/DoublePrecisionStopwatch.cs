/*
 * Adds elapsed time as fractional milliseconds, from ticks divided by tick frequency.
 */
using System.Diagnostics;

namespace Agilent.CommandExpert.Common
{
    public class DoublePrecisionStopwatch : Stopwatch
    {
        public double FractionalElapsedMilliseconds
        {
            // With Frequency 10,000,000 and 15,000 ticks this gives 1000 × 0.0015 = 1.5 ms.
            get { return 1000.0 * ((double)ElapsedTicks / Frequency); }
        }
    }
}
