/*
 * Builds a three-term cosine-sum window over width samples with period width-1, so both ends share
 * one value.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class FTNI : Window
    {
        // w[n] = 0.2810639 - 0.5208972 cos (2pi n/ M) + 0.1980399 cos (4pi n / M)

        protected override double[] ComputeWindowCore(int width)
        {
            double N = (width - 1);
            var scale = 2 * Math.PI / N;
            double[] data = new double[width];
            for (int i = 0; i < data.Length; i++)
            {
                // The ends give 0.2810639 - 0.5208972 + 0.1980399 = -0.0417934, and an odd width
                // peaks near 1.000001 in the centre.
                data[i] =
                    0.2810639
                    - 0.5208972 * Math.Cos(scale * i)
                    + 0.1980399 * Math.Cos(2 * scale * i);
            }
            return data;
        }
    }
}
