/*
 * Deterministic 2D value noise. Hash2D mixes a lattice point and a seed with xor-shifts and
 * wrapping int multiplications, then masks off the sign to give a value in [0, 1]. GetValueNoise
 * scales (u, v) by the frequency, hashes the four corners of the enclosing cell and blends them
 * with smoothstep weights, so equal inputs always give equal output.
 */
using System;

namespace FenbeVel
{
    public static class AQNoise
    {
        public static double Hash2D(int x, int y, int seed)
        {
            int h = seed ^ (x * 12345678) ^ (y * 87654321);
            h = (h ^ (h >> 16)) * -2048144789;
            h = (h ^ (h >> 13)) * -1028477387;
            return ((h ^ (h >> 16)) & 0x7FFFFFFF) / 2147483647.0;
        }

        public static double GetValueNoise(double u, double v, int seed, double spatialFreq)
        {
            double sU = u * spatialFreq;
            double sV = v * spatialFreq;

            int uInt = (int)Math.Floor(sU);
            int vInt = (int)Math.Floor(sV);

            double uFrac = sU - uInt;
            double vFrac = sV - vInt;

            // Smoothstep weights have zero slope at cell edges; for example, uFrac 0.25 gives
            // 0.0625 × 2.5 = 0.15625.
            double tU = uFrac * uFrac * (3.0 - 2.0 * uFrac);
            double tV = vFrac * vFrac * (3.0 - 2.0 * vFrac);

            double c00 = Hash2D(uInt, vInt, seed);
            double c10 = Hash2D(uInt + 1, vInt, seed);
            double c01 = Hash2D(uInt, vInt + 1, seed);
            double c11 = Hash2D(uInt + 1, vInt + 1, seed);

            double v0 = c00 * (1 - tU) + c10 * tU;
            double v1 = c01 * (1 - tU) + c11 * tU;
            
            return v0 * (1 - tV) + v1 * tV;
        }
    }
}
