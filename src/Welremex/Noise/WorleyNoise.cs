/*
 * Computes 2D cellular noise: every integer grid cell holds one pseudo-random feature point found
 * by hashing the cell's coordinates, and Evaluate returns the squared distance from the sample to
 * the nearest such point within the 3x3 block of cells around it.
 */
using System;

namespace Welremex.Noise
{
    public static class WorleyNoise
    {
        private static int Seed = 1532523;
        /// <summary>
        /// Int overflow wraps in the default unchecked context; the low 16 bits of each hash scale
        /// to 0..1 (0 gives 0, 0xFFFF gives 1).
        /// </summary>
        private static void GetPseudoRandomPosition(int x, int y, out float pX, out float pY)
        {
            var a = (int)(x * Seed + y * 7951 + 983);
            var b = (int)(x * 641 + y * Seed + 137);
            a = ((a >> 16) ^ a) * 0x45d9f3b;
            b = ((b >> 16) ^ b) * 0x45d9f3b;
            a = (a >> 16) ^ a;
            b = (b >> 16) ^ b;
            pX = (a & 0xFFFF) * (1f / 0xFFFF); //a bitwise AND operation
            pY = (b & 0xFFFF) * (1f / 0xFFFF); //a bitwise AND operation
        }

        public static float Evaluate(float x, float y)
        {
            // Any start above 2 works, since the sample's own cell point lies within 1 per axis.
            var distMin = 10f;

            int integerPartX = (int)Math.Floor(x);
            int integerPartY = (int)Math.Floor(y);

            float fractionalPartX = x - integerPartX;
            float fractionalPartY = y - integerPartY;

            for (int offsetX = -1; offsetX <= 1; offsetX++)
            {
                for (int offsetY = -1; offsetY <= 1; offsetY++)
                {
                    GetPseudoRandomPosition(integerPartX + offsetX, integerPartY + offsetY, out float pX, out float pY);

                    // Makes the point relative to the sample: x = 2.3 gives cell 2, fraction 0.3,
                    // and a neighbor at offset -1 with pX 0.5 lands at 0.5 - 1 - 0.3 = -0.8.
                    pX += offsetX - fractionalPartX;
                    pY += offsetY - fractionalPartY;

                    var sqrLength = pX * pX + pY * pY;
                    if (sqrLength < distMin)
                    {
                        distMin = sqrLength;
                    }
                }
            }

            // Squared distance; no square root is taken.
            return distMin;
        }
    }
}
