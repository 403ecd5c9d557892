using System;
using System.Numerics;

namespace DSP
{
    static class VSA2017
    {
        // A Hann window over the middle FFTCaculationPoints >> (windowParameter - 1) samples and
        // zero elsewhere: each step halves its length and so doubles the RBW, as FFTRBW lists.
        // The coefficients add up to 1, so a tone on a bin reads its own amplitude in every window.
        public static double[] Make_FFT_FIR(int windowParameter)
        {
            int points = DongleParameter.VSA2017.FFTCaculationPoints;
            int length = points >> (windowParameter - 1);
            double[] window = new double[points];
            for (int n = 0; n < length; n++)
            {
                window[(points - length) / 2 + n] = (1 - Math.Cos(2 * Math.PI * n / length)) / length;
            }
            return window;
        }

        // Radix-2 decimation in time; n must be a power of two.
        public static Complex[] FFT_Formula(Complex[] points, int n)
        {
            Complex[] result = new Complex[n];
            for (int i = 0, j = 0; i < n; i++)
            {
                result[j] = points[i];
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j |= bit;
            }
            for (int size = 2; size <= n; size *= 2)
            {
                for (int start = 0; start < n; start += size)
                {
                    for (int k = 0; k < size / 2; k++)
                    {
                        Complex even = result[start + k];
                        Complex odd = Complex.FromPolarCoordinates(1, -2 * Math.PI * k / size) * result[start + k + size / 2];
                        result[start + k] = even + odd;
                        result[start + k + size / 2] = even - odd;
                    }
                }
            }
            return result;
        }
    }
}
