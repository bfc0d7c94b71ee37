using NAudio.MediaFoundation;
using NAudio.Wave;
using System;
using System.Runtime.InteropServices;

namespace milaNo.SoundIO
{
    /// <summary>
    /// An extensible wave format whose sub-format is PCM for every integer depth; NAudio's
    /// WaveFormatExtensible would mark 32 bits as IEEE float.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatExtensibleEx : WaveFormat
    {
        private short wValidBitsPerSample;
        private int dwChannelMask;
        private Guid subFormat;

        public WaveFormatExtensibleEx(int rate, int bits, int channels)
            : base(rate, bits, channels)
        {
            waveFormatTag = WaveFormatEncoding.Extensible;
            extraSize = 22;
            wValidBitsPerSample = (short)bits;
            for (int n = 0; n < channels; n++)
            {
                dwChannelMask |= (1 << n);
            }
            subFormat = AudioSubtypes.MFAudioFormat_PCM;
        }
    }
}
