/*
 * Builds a five-term cosine-sum window over width samples with period width-1, so both ends share
 * one value.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class FTSRS : Window
    {
        protected override double[] ComputeWindowCore(int width)
        {
            double N = (width - 1);
            var scale = 2 * Math.PI / N;
            double[] data = new double[width];
            for (int i = 0; i < data.Length; i++)
            {
                // At the ends the terms sum to 1 - 1.93 + 1.29 - 0.388 + 0.028 = 0, and an odd
                // width peaks at 4.636.
                data[i] =
                    1.0
                    - 1.93 * Math.Cos(scale * i)
                    + 1.29 * Math.Cos(2 * scale * i)
                    - 0.388 * Math.Cos(3 * scale * i)
                    + 0.028 * Math.Cos(4 * scale * i);
            }
            return data;
        }
    }
}
