/*
 * Builds a symmetric Hann window of width samples: both ends are 0, and an odd width peaks at 1 in
 * the middle.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class HannWindow2 : Window
    {
        protected override double[] ComputeWindowCore(int width)
        {
            var scale = 2 * Math.PI / (width - 1);
            double[] data = new double[width];

            for (int i = 0; i < data.Length; i++)
                data[i] = 0.5 - 0.5 * Math.Cos(i * scale);

            return data;
        }
    }
}
