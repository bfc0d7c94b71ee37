// Stand-in for the MathNet.Filtering package (not served here): the Window base and the standard
// windows that milaNo.FFT names, each computed by MathNet.Numerics' own window functions.
using Numerics = global::MathNet.Numerics;

namespace MathNet.Filtering.Windowing
{
    /// <summary>
    /// A window of Width samples, computed by ComputeWindowCore.
    /// </summary>
    public abstract class Window
    {
        private double[] data;
        private int width;

        public int Width
        {
            get { return width; }
            set
            {
                width = value;
                data = null;
            }
        }

        public void Precompute()
        {
            data = ComputeWindowCore(width);
        }

        public double[] CopyToArray()
        {
            if (data == null)
                Precompute();
            return (double[])data.Clone();
        }

        protected abstract double[] ComputeWindowCore(int width);
    }

    public class BartlettHannWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.BartlettHann(width);
    }

    public class BartlettWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.Bartlett(width);
    }

    public class BlackmanHarrisWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.BlackmanHarris(width);
    }

    public class BlackmanNuttallWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.BlackmanNuttall(width);
    }

    public class BlackmanWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.Blackman(width);
    }

    public class CosineWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.Cosine(width);
    }

    public class HammingWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.Hamming(width);
    }

    public class HannWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.Hann(width);
    }

    public class LanczosWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => Numerics.Window.Lanczos(width);
    }
}
