/*
 * Works out which sample rate and bit depth pairs a device accepts and caches the result per
 * device ID. Subclasses supply the actual probe through Init and IsSupported. ListCapabilities
 * calls Init, then tests every pair from DeviceCapability.GetAll as a two-channel format. A list
 * is cached only when at least one pair passed, so a device with no supported pair is probed again
 * on the next call.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave.SampleProviders;

namespace milaNo.SoundIO
{
    public class CapabilitiesChecker
    {
        /// <summary>
        /// Set by Init; the base Init leaves it null.
        /// </summary>
        public object Device;
        /// <summary>
        /// Results per device ID; later callers get the same list instance, so changes to its
        /// Supported flags are seen by all of them.
        /// </summary>
        Dictionary<string, List<DeviceCapability>> Capabilities = new Dictionary<string, List<DeviceCapability>>();

        public virtual void Init(string deviceID)
        {
            Device = null;
        }

        /// <summary>
        /// The base probe rejects every format, so without an override ListCapabilities ends in the
        /// no-supported-format exception.
        /// </summary>
        public virtual bool IsSupported(WaveFormat format)
        {
            return false;
        }

        public List<DeviceCapability> ListCapabilities(string deviceID)
        {
            if (Capabilities.ContainsKey(deviceID)) return Capabilities[deviceID];
            Init(deviceID);
            var capabilities = DeviceCapability.GetAll();
            try
            {
                foreach (var capability in capabilities)
                {
                    WaveFormat cf;
                    // A 32-bit float pair needs an IEEE float format; for other depths the enum's
                    // numeric value is passed as the bit count.
                    if (capability.bitDepth == BitDepth.B32F)
                    {
                        cf = WaveFormat.CreateIeeeFloatWaveFormat((int)capability.sampleRate, 2);
                    }
                    else
                    {
                        cf = new WaveFormatExtensibleEx((int)capability.sampleRate, (int)capability.bitDepth, 2);
                    }
                    capability.Supported = IsSupported(cf);
                }
                //if nothing matched, retry with plain wave formats
                if (capabilities.Where(a => a.Supported).Count() == 0)
                {
                    foreach (var capability in capabilities)
                    {
                        WaveFormat cf;
                        if (capability.bitDepth == BitDepth.B32F)
                        {
                            cf = WaveFormat.CreateIeeeFloatWaveFormat((int)capability.sampleRate, 2);
                        }
                        else
                        {
                            cf = new WaveFormat((int)capability.sampleRate, (int)capability.bitDepth, 2);
                        }
                        capability.Supported = IsSupported(cf);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure whose message contains this code is reported as exclusive mode being
                // unsupported; any other failure is rethrown.
                if (ex.Message.Contains("8889000E"))
                {
                    throw new Exception("WASAPI Exclusive mode not supported on this device.");
                }
                else
                {
                    throw ex;
                }
            }
            if (capabilities.Where(a => a.Supported).Count() == 0)
            {
                throw new Exception("Looks like the device doesn't support WASAPI Exclusive mode... Can't find any supported sample rate/bit depth for this device.");
            }
            Capabilities.Add(deviceID, capabilities);
            return capabilities;
        }
    }
}
