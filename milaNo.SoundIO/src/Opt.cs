/*
 * Option sets a recorder offers for sample rate, bit depth and channel math, each member carrying
 * a short Display label.
 */
using milaNo.UI.Tools;

namespace milaNo.SoundIO
{
    public enum SampleRate
    {
        /// <summary>
        /// Each value is the rate in hertz; recorders store (int)value as a list ID and later parse
        /// it straight into the wave format, so 44100 here becomes a 44100 Hz capture.
        /// </summary>
        [Display("44K")]
        S041K = 44100,
        [Display("48K")]
        S048K = 48000,
        [Display("88K")]
        S088K = 88200,
        [Display("96K")]
        S096K = 96000,
        [Display("176K")]
        S176K = 176400,
        [Display("192K")]
        S192K = 192000,
        [Display("352K")]
        S352K = 352800,
        [Display("384K")]
        S384K = 384000,
        [Display("705K")]
        S705K = 705600,
        [Display("768K")]
        S768K = 768000
    }
    public enum BitDepth
    {
        [Display("16")]
        B16 = 16,
        [Display("24")]
        B24 = 24,
        [Display("32")]
        B32 = 32,
        [Display("32F")]
        B32F =-32
    }
    public enum MathFunctions
    {
        [Display("L")]
        Left = 1,
        [Display("R")]
        Right = 2,
        [Display("L-R")]
        Diff = 3,
        
        /// <summary>
        /// Values jump from 3 to 10 and from 11 to 14, so code should use the names rather than
        /// assume consecutive numbers.
        /// </summary>
        [Display("L+R")]
        Sum_LR = 10,
        [Display("AVG")]
        Average = 11,
        [Display("XCOR")]
        XCorrelation = 14,
        [Display("LRLR")]
        Interleave_LR = 15,
        [Display("RLRL")]
        Interleave_RL = 16
    }
}
