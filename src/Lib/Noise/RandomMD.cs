/*
 * Seeded pseudo-random generator: xoshiro128** (Blackman and Vigna, public domain), its four
 * state words filled from the 32-bit seed with the splitmix/murmur3 finaliser. The same seed
 * always gives the same sequence; a new RandomMD starts from the clock.
 */
using System;

namespace BRANENO.Lib.Noise
{
    public class RandomMD
    {
        private uint S0, S1, S2, S3;

        public RandomMD()
        {
            Randomize((uint)DateTime.Now.Ticks);
        }

        /// <summary>Starts the sequence of seed.</summary>
        public void Randomize(uint seed)
        {
            uint z = seed;
            S0 = Mix(ref z);
            S1 = Mix(ref z);
            S2 = Mix(ref z);
            S3 = Mix(ref z);
        }

        /// <summary>Next 32-bit value.</summary>
        public uint RandomUlong()
        {
            uint result = RotateLeft(S1 * 5, 7) * 9;
            uint t = S1 << 9;
            S2 ^= S0;
            S3 ^= S1;
            S1 ^= S2;
            S0 ^= S3;
            S2 ^= t;
            S3 = RotateLeft(S3, 11);
            return result;
        }

        /// <summary>Value in 0..n-1.</summary>
        public int RandomInt(int n)
        {
            return (int)(((ulong)RandomUlong() * (uint)n) >> 32);
        }

        /// <summary>The top 32 - bits bits: 0..2^(32-bits)-1.</summary>
        public int RandomShift(int bits)
        {
            return (int)(RandomUlong() >> bits);
        }

        /// <summary>Value in -range..range.</summary>
        public int RandomPlusMinus(int range)
        {
            return RandomInt(2 * range + 1) - range;
        }

        /// <summary>Value in 0 (inclusive)..scale (exclusive).</summary>
        public double RandomDouble(double scale)
        {
            return RandomUlong() / 4294967296.0 * scale;
        }

        private static uint Mix(ref uint z)
        {
            z += 0x9E3779B9;
            uint x = z;
            x = (x ^ (x >> 16)) * 0x85EBCA6B;
            x = (x ^ (x >> 13)) * 0xC2B2AE35;
            return x ^ (x >> 16);
        }

        private static uint RotateLeft(uint x, int k)
        {
            return (x << k) | (x >> (32 - k));
        }
    }
}
