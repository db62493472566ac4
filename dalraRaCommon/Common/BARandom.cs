using System;

namespace dalraRa.Common
{
    /// <summary>The product's one source of random numbers, shared by its callers.</summary>
    public static partial class BARandom
    {
        private static readonly Random s_random = new Random();

        /// <summary>A number from 0 up to (not including) maxValue.</summary>
        public static int Next(int maxValue)
        {
            lock (s_random) return s_random.Next(maxValue);
        }
    }
}
