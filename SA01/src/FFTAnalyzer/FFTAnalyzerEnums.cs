/*
 * Option sets for the analyzer's averaging depth, averaging group size and trigger resolution. The
 * members' numeric values match their labels, and each attribute gives the text shown for the
 * choice.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using milaNo.UI.Tools;
using milaNo.SoundIO;
using System.Windows;
using milaNo.UI.AudioPlotter;
using milaNo.FFT;
using System.Collections.Concurrent;

namespace SA01.FFTAnalyzer
{
    public enum AverageDepth
    {
        /// <summary>
        /// A depth of zero means averaging is disabled, so it is labelled OFF rather than 0.
        /// </summary>
        [Display("OFF")] D000 = 0,
        [Display("5")] D005 = 5,
        [Display("10")] D010 = 10,
        [Display("20")] D020 = 20,
        [Display("50")] D050 = 50
    }

    public enum AverageGroup
    {
        /// <summary>
        /// A group of one sample means no grouping, which is why this starts at 1 and is labelled
        /// OFF.
        /// </summary>
        [Display("OFF")] D001 = 1,
        [Display("2")] D002 = 2,
        [Display("3")] D003 = 3,
        [Display("5")] D005 = 5,
        [Display("10")] D010 = 10
    }

    public enum TriggerResolution
    {
        /// <summary>
        /// The value is the denominator of the fraction in its description, so N064 = 64 stands for
        /// 1/64.
        /// </summary>
        [Description("1/8")] N008 = 8,
        [Description("1/16")] N016 = 16, 
        [Description("1/32")] N032 = 32, 
        [Description("1/64")] N064 = 64,
        [Description("1/128")] N128 = 128,
    }
}
