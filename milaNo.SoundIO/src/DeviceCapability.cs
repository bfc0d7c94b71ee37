/*
 * Describes one sample rate and bit depth pair and whether a device accepted it. GetAll returns a
 * new list with one entry per SampleRate and BitDepth enum value pair, all marked unsupported, for
 * CapabilitiesChecker to fill in.
 */
using System;
using System.Collections.Generic;

namespace milaNo.SoundIO
{
    public class DeviceCapability
    {
        public SampleRate sampleRate;
        public BitDepth bitDepth;
        public bool Supported;

        public static List<DeviceCapability> GetAll()
        {
            List<DeviceCapability> tmp = new List<DeviceCapability>();
            foreach (SampleRate rate in Enum.GetValues(typeof(SampleRate)))
            {
                foreach (BitDepth depth in Enum.GetValues(typeof(BitDepth)))
                {
                    tmp.Add(
                        new DeviceCapability { bitDepth = depth, sampleRate = rate, Supported = false }
                    );
                }
            }
            return tmp;
        }
    }
}
