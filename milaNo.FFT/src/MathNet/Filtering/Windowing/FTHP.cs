/*
 * Fills a width-sample window with a constant minus three cosine harmonics whose period is
 * width-1, so the first and last samples are equal.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class FTHP : Window
    {
        // w[n] = 1 - 1.912510941 cos (2 pi n/ M) + 1.079173272 cos (4 pi n / M) - 0.1832630879 cos (6 pi n / M)

        protected override double[] ComputeWindowCore(int width)
        {
            double N = (width - 1);
            var scale = 2 * Math.PI / N;
            double[] data = new double[width];
            for (int i = 0; i < data.Length; i++)
            {
                // Both ends come to about -0.0166, and an odd width peaks at about 4.175 in the
                // centre.
                data[i] =
                    1.0
                    - 1.912510941 * Math.Cos(scale * i)
                    + 1.079173272 * Math.Cos(2 * scale * i)
                    - 0.1832630879 * Math.Cos(3 * scale * i); 
            }
            return data;
        }
    }
}
