/*
 * Makes random WAMP ids from one shared Random, which is locked because Random is not thread-safe.
 */
using System;

namespace Ita.Wamp
{
    internal static class Helpers
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// A random WAMP id from 1 to 2^53.
        /// </summary>
        public static ulong GenerateRandomWampId()
        {
            var bytes = new byte[8];
            lock (Random)
                Random.NextBytes(bytes);
            // Modulo 2^53 maps 64 random bits to 0 through 2^53-1, and adding 1 shifts this to 1
            // through 2^53; for example, 2^53+5 becomes 6.
            return BitConverter.ToUInt64(bytes, 0) % (1UL << 53) + 1;
        }
    }
}
