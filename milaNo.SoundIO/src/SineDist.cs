/*
 * Generates a sine with amplitude 0.5, plus harmonics 2 through 6, each at 0.5 × 0.0001 and phase
 * offsets of 10 to 50 degrees. Each harmonic is about 80 dB below the fundamental. Noise is
 * uniform within plus or minus Noise/2, and frequency drift works as in the plain sine generator.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace milaNo.SoundIO
{
    public class SineDist : SignalGen
    {
        double Fs;
        double F;
        Random R = new Random(Guid.NewGuid().GetHashCode());
        double w;
        double phase;
        double runningPhase = 0;
        double v;
        double PhaseNoise;
        double Noise;

        double maxPhase = 2 * Math.PI;

        public SineDist()
        {

        }

        public SineDist(double fs, double f, double degPhase, double noise, double phaseNoise)
        {
            Fs = fs;
            F = f;
            w = 2 * Math.PI * f / fs;
            phase = 2 * Math.PI * degPhase / 360;
            PhaseNoise = phaseNoise;
            Noise = noise;
        }

        public SineDist(double fs, double f, double degPhase)
        {
            Fs = fs;
            F = f;
            w = 2 * Math.PI * f / fs;
            phase = 2 * Math.PI * degPhase / 360;
        }

        public override IEnumerable<double> Signal()
        {
            while (true)
            {
                // Multiplies w by a random factor within 1 ± PhaseNoise/2; the change carries into
                // every later sample.
                w *= (1 + ((R.NextDouble() - .5) * PhaseNoise));
                runningPhase += w;
                // Wrapping keeps the phase within about one turn; the harmonics use whole
                // multiples of it, so subtracting 2π causes no jump in them either.
                if (runningPhase > maxPhase) runningPhase -= maxPhase;
                v = 0.5 * Math.Sin(runningPhase + phase) + ((R.NextDouble() - 0.5) * Noise);
                // Harmonic k uses k times the fundamental's phase plus (k-1)·10 degrees, converted
                // to radians.
                v += 0.5 * Math.Sin((runningPhase + phase) * 2 + 10 * Math.PI / 180) * 0.0001;
                v += 0.5 * Math.Sin((runningPhase + phase) * 3 + 20 * Math.PI / 180) * 0.0001;
                v += 0.5 * Math.Sin((runningPhase + phase) * 4 + 30 * Math.PI / 180) * 0.0001;
                v += 0.5 * Math.Sin((runningPhase + phase) * 5 + 40 * Math.PI / 180) * 0.0001;
                v += 0.5 * Math.Sin((runningPhase + phase) * 6 + 50 * Math.PI / 180) * 0.0001;
                yield return v;
            }
        }

    }
}
