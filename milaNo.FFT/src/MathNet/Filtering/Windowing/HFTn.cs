/*
 * Builds flat-top windows from one of nine fixed coefficient sets. The constructor picks the set
 * once, and ComputeWindowCore sums its cosine harmonics over width samples.
 */
using System;
using System.Collections.Generic;

namespace MathNet.Filtering.Windowing
{
    /// <summary>
    /// Flat-top window family: w[n] = 1 + sum of coeffs[k-1]*cos(k*2*pi*n/(width-1)) for k from 1,
    /// with the coefficient set chosen by HFTnType.
    /// </summary>
    public class HFTn : Window
    {
        /// <summary>
        /// Values start at 1, and each has one dictionary entry. The sets grow from three harmonics
        /// for N70 to ten for N248D.
        /// </summary>
        public enum HFTnType
        {
            N70 = 1,
            N95 = 2,
            N90D = 3,
            N116D = 4,
            N144D = 5,
            N169D = 6,
            N196D = 7,
            N223D = 8,
            N248D = 9
        }

        /// <summary>
        /// Holds a reference to the chosen dictionary array, not a copy, so its length sets how
        /// many harmonics each sample sums.
        /// </summary>
        private double[] coeffs;
        /// <summary>
        /// Each array holds the cosine terms after the constant 1: index 0 multiplies the first
        /// harmonic, cos(2*pi*n/(width-1)). For N70 the sample at n=0 is 1 - 1.90796 + 1.07349
        /// - 0.18199 = -0.01646 and the centre is 1 + 1.90796 + 1.07349 + 0.18199 = 4.16344.
        /// </summary>
        private Dictionary<HFTnType, double[]> coeffsList = new Dictionary<HFTnType, double[]>()
        {
            { HFTnType.N70 , new double[] {
                -1.90796, +1.07349, -0.18199 } },
            { HFTnType.N95 , new double[] {
                -1.9383379, +1.3045202, -0.402827, +0.0350665 } },
            { HFTnType.N90D , new double[] {
                -1.942604, +1.340318, -0.440811, +0.043097 } },
            { HFTnType.N116D , new double[] {
                -1.9575375, +1.4780705, -0.6367431, +0.1228389, -0.0066288 } },
            { HFTnType.N144D , new double[] {
                -1.96760033, +1.57983607, -0.81123644, +0.22583558, -0.02773848, +0.0009036 } },
            { HFTnType.N169D , new double[] {
                 -1.97441842, +1.65409888, -0.95788186, +0.3367342, -0.06364621, +0.00521942, -0.00010599 } },
            { HFTnType.N196D , new double[] {
                 -1.97928042, +1.710288951, -1.081629853, +0.448734314, -0.112376628,  +0.015122992, -0.000871252, +0.000011896 } },
            { HFTnType.N223D , new double[] {
                -1.98298997309, +1.75556083063, -1.19037717712, +0.56155440797, -0.17296769663, +0.03233247087, -0.00324954578, +0.0001380104 , -0.00000132725 } },
            { HFTnType.N248D , new double[] {
                -1.985844164102, +1.791176438506, -1.282075284005, +0.667777530266, -0.240160796576, +0.056656381764, -0.008134974479, +0.00062454465, -0.000019808998, +0.000000132974 } },
        };

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any value outside the nine
        /// entries, such as a cast from 0.
        /// </summary>
        public HFTn(HFTnType type)
        {
            coeffs = coeffsList[type];
        }

        protected override double[] ComputeWindowCore(int width)
        {
            // The period is width-1, so sample 0 and sample width-1 get the same value. A width of
            // 1 makes scale infinite, and the one sample becomes NaN.
            double N = (width - 1);
            var scale = 2 * Math.PI / N;
            double[] data = new double[width];
            for (int i = 0; i < data.Length; i++)
            {
                double d = 1.0;
                // Harmonic j+1 uses coeffs[j], so N70 makes three passes per sample.
                for (int j = 0; j < coeffs.Length; j++)
                {
                    d += coeffs[j] * Math.Cos((j + 1) * scale * i);
                }
                data[i] = d;
            }
            return data;
        }
    }
}
