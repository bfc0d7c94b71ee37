/*
 * Builds a Kaiser window: I0 of a position-dependent argument divided by I0(pi*Alpha), with Alpha
 * set in the constructor.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class Kaiser : Window
    {
        public double Alpha = 2.0;
        public Kaiser(double alpha)
        {
            this.Alpha = alpha;
        }

        /// <summary>
        /// Each term is the previous one times x²/(4k²), and terms are summed until one drops to
        /// 1e-20; x = 0 returns 1.
        /// </summary>
        public double I0(double x)
        {
            double sum = 1;
            double term = 1;
            double xx;
            int k = 1;
            while (Math.Abs(term) > 1e-20)
            {
                xx = term * x * x / (4 * k * k);
                sum = sum + xx;
                term = xx;
                k++;
            }
            return sum;
        }

        protected override double[] ComputeWindowCore(int width)
        {

            double arg = 0.0;
            double[] data = new double[width];

            for (int i = 0; i < data.Length; i++)
            {
                // arg runs from -1 to 1, so each end is 1/I0(pi*Alpha) and an odd width peaks at
                // 1.
                arg = (2.0 * i) / (width - 1.0) - 1;
                data[i] = I0(Math.PI * Alpha * Math.Sqrt(1.0 - arg * arg)) / I0(Math.PI * Alpha);
            }
            return data;
        }
    }
}
