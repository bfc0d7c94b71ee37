/*
 * Produces an endless stream of sine samples with amplitude 1 and optional uniform noise within
 * plus or minus Noise. A per-sample random factor scaled by PhaseNoise makes the frequency drift.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace milaNo.SoundIO
{
    public class Sine : SignalGen
    {
        double Fs;
        double F;
        Random R = new Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Radians per sample: fs 48000 and f 1000 give 2π/48, about 0.131.
        /// </summary>
        double w;
        double phase;
        double runningPhase = 0;
        double v;
        double PhaseNoise;
        double Noise;

        double maxPhase = 2 * Math.PI;

        public Sine()
        {

        }

        public Sine(double fs, double f, double degPhase,double noise,double phaseNoise)
        {
            Fs = fs;
            F = f;
            w = 2 * Math.PI * f / fs;
            phase = 2 * Math.PI * degPhase / 360;
            PhaseNoise = phaseNoise;
            Noise = noise;
        }

        public Sine(double fs, double f, double degPhase)
        {
            Fs = fs;
            F = f;
            w = 2 * Math.PI * f / fs;
            phase = 2 * Math.PI * degPhase / 360;
        }

        /// <summary>
        /// Never ends, so callers must bound it, for example with Take. Each step multiplies w
        /// again, so the drift builds up over time. With the three-argument constructor, Noise and
        /// PhaseNoise stay 0 and the tone is clean.
        /// </summary>
        public override IEnumerable<double> Signal()
        {
            while(true)
            {
                w *= (1 + ((R.NextDouble() - .5) * PhaseNoise));
                runningPhase += w;
                if (runningPhase > maxPhase) runningPhase -= maxPhase;
                v = 1 * Math.Sin(runningPhase + phase) + ((2 * R.NextDouble() - 1) *Noise);
                yield return v;
            }
        }

    }
}
