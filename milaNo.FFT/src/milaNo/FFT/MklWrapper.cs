/*
 * Computes real-to-complex forward FFTs through the native MKL DFTI interface, loading mkl_rt.dll
 * from an x64 or x86 folder next to the assembly before any native call is made. Each native
 * status code goes through MKL_FFT_Error, which turns a nonzero code into an exception carrying
 * the native message. MKL_FFT_R2C creates, commits, runs and frees a descriptor within a single
 * call. FFTMKLF instead keeps one committed descriptor for its current length, rebuilding it when
 * the input length changes. It converts the interleaved output into one-sided power or complex
 * spectra, optionally averaged over successive blocks using state kept between calls.
 */
using milaNo.UI;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace milaNo.FFT
{
    [SuppressUnmanagedCodeSecurity]
    public static partial class MKLWrapper
    {
        /// <summary>
        /// Loads a native module by path, so that the DllImport bindings to mkl_rt.dll below can
        /// use a module that is already in memory.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Adds a folder to the process DLL search path, so that libraries which mkl_rt.dll itself
        /// loads can be found there.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectoryA")]
        public static extern IntPtr SetDllDirectoryA(string lpPathName);

        /// <summary>
        /// DFTI configuration parameter ids, cast to int and passed as the config_param argument of
        /// DftiSetValue.
        /// </summary>
        enum DFTI_CONFIG_PARAM
        {
            DFTI_FORWARD_DOMAIN = 0,
            DFTI_DIMENSION = 1,
            DFTI_LENGTHS = 2,
            DFTI_PRECISION = 3,
            DFTI_FORWARD_SCALE = 4,
            DFTI_BACKWARD_SCALE = 5,
            DFTI_NUMBER_OF_TRANSFORMS = 7,
            DFTI_COMPLEX_STORAGE = 8,
            DFTI_REAL_STORAGE = 9,
            DFTI_CONJUGATE_EVEN_STORAGE = 10,
            DFTI_PLACEMENT = 11,
            DFTI_INPUT_STRIDES = 12,
            DFTI_OUTPUT_STRIDES = 13,
            DFTI_INPUT_DISTANCE = 14,
            DFTI_OUTPUT_DISTANCE = 15,
            DFTI_WORKSPACE = 17,
            DFTI_ORDERING = 18,
            DFTI_TRANSPOSE = 19,
            DFTI_DESCRIPTOR_NAME = 20,
            DFTI_PACKED_FORMAT = 21,
            DFTI_COMMIT_STATUS = 22,
            DFTI_VERSION = 23,
            DFTI_NUMBER_OF_USER_THREADS = 26,
            DFTI_THREAD_LIMIT = 27,
            DFTI_DESTROY_INPUT = 28,
        }

        /// <summary>
        /// DFTI configuration values, cast to int for precision, domain and DftiSetValue settings.
        /// </summary>
        enum DFTI_CONFIG_VALUE
        {
            DFTI_COMMITTED = 30,
            DFTI_UNCOMMITTED = 31,
            DFTI_COMPLEX = 32,
            DFTI_REAL = 33,
            DFTI_SINGLE = 35,
            DFTI_DOUBLE = 36,
            DFTI_COMPLEX_COMPLEX = 39,
            DFTI_COMPLEX_REAL = 40,
            DFTI_REAL_COMPLEX = 41,
            DFTI_REAL_REAL = 42,
            DFTI_INPLACE = 43,
            DFTI_NOT_INPLACE = 44,
            DFTI_ORDERED = 48,
            DFTI_BACKWARD_SCRAMBLED = 49,
            DFTI_ALLOW = 51,
            DFTI_AVOID = 52,
            DFTI_NONE = 53,
            DFTI_CCS_FORMAT = 54,
            DFTI_PACK_FORMAT = 55,
            DFTI_PERM_FORMAT = 56,
            DFTI_CCE_FORMAT = 57,
        }

        /// <summary>
        /// Two floats in the default sequential struct layout, so an array of these has the same
        /// memory layout as interleaved re/im float pairs.
        /// </summary>
        public struct Complex
        {
            private float re;
            private float im;
        }

        /// <summary>
        /// Runs before the first use of any member, including the P/Invoke calls, so the native
        /// library is loaded from the right folder first.
        /// </summary>
        static MKLWrapper()
        {
            string dirpath = System.IO.Path.GetDirectoryName(new Uri(typeof(MKLWrapper).Assembly.CodeBase).LocalPath);

            // Pointer size selects the subfolder: 8 bytes means a 64-bit process and the x64
            // folder, anything else means the x86 folder.
            string platform = IntPtr.Size == 8 ? @"\x64\" : @"\x86\";

            LoadLibrary(dirpath + platform + "mkl_rt.dll");
            SetDllDirectoryA(dirpath + platform);

        }

        #region Dftidll_internal

        [DllImport("mkl_rt.dll", EntryPoint = "DftiErrorMessage", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]

        internal static extern IntPtr DftiErrorMessage(int error_code);


        [DllImport("mkl_rt.dll", EntryPoint = "DftiCreateDescriptor", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]

        internal static extern int DftiCreateDescriptor(
            ref IntPtr handle_descriptor,
            int precision,// (in)
            int domain, // (in) this is where you set R2C C2R
            int dime, // (in) 
            int size);

        [DllImport("mkl_rt.dll", EntryPoint = "DftiCommitDescriptor", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int DftiCommitDescriptor(IntPtr handle_descriptor);// (in)

        [DllImport("mkl_rt.dll", EntryPoint = "DftiSetValue", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int DftiSetValue(IntPtr handle_descriptor, int config_param, int config_value);

        [DllImport("mkl_rt.dll", EntryPoint = "DftiComputeBackward", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int DftiComputeBackward(IntPtr handle_descriptor, [In]Complex[] x_in, [Out]Complex[] x_out);


        [DllImport("mkl_rt.dll", EntryPoint = "DftiComputeForward", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int DftiComputeForward(IntPtr handle_descriptor, [In]float[] x_in, [Out]float[] x_out);

        [DllImport("mkl_rt.dll", EntryPoint = "DftiFreeDescriptor", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int DftiFreeDescriptor(ref IntPtr handle_descriptor);

        [DllImport("mkl_rt.dll", EntryPoint = "MKL_Set_Interface_Layer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int MKL_Set_Interface_Layer(int required_threading);
        [DllImport("mkl_rt.dll", EntryPoint = "MKL_Set_Threading_Layer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int MKL_Set_Threading_Layer(int required_threading);
        [DllImport("mkl_rt.dll", EntryPoint = "MKL_Enable_Instructions", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern int MKL_Enable_Instructions(int required_threading);

        #endregion

        /// <summary>
        /// Acts as a status check: it returns an empty string for code 0, and otherwise throws an
        /// exception whose message is sText followed by the native error text.
        /// </summary>
        public static string MKL_FFT_Error(int error, string sText = "")
        {
            if (error == 0)
            {
                return "";
            }
            else
            {
                // The native call returns a pointer to an ANSI C string, which is copied into a
                // managed string here.
                string sError = Marshal.PtrToStringAnsi(DftiErrorMessage(error));
                throw new Exception(sText + sError);
            }
        }

        /// <summary>
        /// One-shot transform. For N input floats the output holds N/2+1 interleaved complex pairs,
        /// so N=1024 gives 1026 floats, with re at even indices and im at odd indices.
        /// </summary>
        public static float[] MKL_FFT_R2C(float[] in_matrix, double fScalingFactor = 1)
        {
            IntPtr des_handle = IntPtr.Zero;

            // N/2+1 complex values come back, so N+2 floats.
            float[] outMatrix = new float[in_matrix.Length + 2];

            // The interface and threading layer values are set on every call, before the
            // descriptor is created.
            MKL_Set_Interface_Layer(0);
            MKL_Set_Threading_Layer(1);
            try
            {
                // Single precision, real domain, one dimension of length N; each setting is
                // wrapped so that a failure throws with the step name as prefix.
                MKL_FFT_Error(DftiCreateDescriptor(ref des_handle, (int)DFTI_CONFIG_VALUE.DFTI_SINGLE, (int)DFTI_CONFIG_VALUE.DFTI_REAL, 1, in_matrix.Length), "DftiCreateDescriptor() ");
                MKL_FFT_Error(DftiSetValue(des_handle, (int)DFTI_CONFIG_PARAM.DFTI_PLACEMENT, (int)DFTI_CONFIG_VALUE.DFTI_NOT_INPLACE), "DftiSetValue() ");
                // Complex-complex conjugate-even storage makes the out-of-place output an
                // interleaved complex array instead of a packed real format.
                MKL_FFT_Error(DftiSetValue(des_handle, (int)DFTI_CONFIG_PARAM.DFTI_CONJUGATE_EVEN_STORAGE, (int)DFTI_CONFIG_VALUE.DFTI_COMPLEX_COMPLEX), "DftiSetValue() ");
                MKL_FFT_Error(DftiCommitDescriptor(des_handle), "DftiCommitDescriptor() ");
                // The descriptor must be committed before this call; the output array must hold
                // N+2 floats.
                MKL_FFT_Error(DftiComputeForward(des_handle, in_matrix, outMatrix), "DftiComputeForward() ");
                MKL_FFT_Error(DftiFreeDescriptor(ref des_handle), "DftiFreeDescriptor() ");
                return outMatrix;
            }
            catch (Exception ex)
            {
                // On failure the descriptor is freed if it was created, ignoring that call's
                // status so the original exception is the one rethrown.
                if (des_handle != IntPtr.Zero)
                {
                    DftiFreeDescriptor(ref des_handle);
                }
                throw ex;
            }
        }


        /// <summary>
        /// Reusable FFT engine whose descriptor is tied to FFTLength; Init must have committed a
        /// descriptor of the input's length before any compute call.
        /// </summary>
        public class FFTMKLF : FFT
        {
            /// <summary>
            /// Native descriptor owned by this instance; IntPtr.Zero means none is allocated.
            /// </summary>
            private IntPtr des_handle = IntPtr.Zero;
            int FFTLength;

            /// <summary>
            /// Per-bin accumulators for averaging; null while averaging is off.
            /// </summary>
            double[] AverageData_RE = null;
            double[] AverageData_IM = null;
            /// <summary>
            /// Number of blocks summed so far; it stops growing once it reaches the averaging
            /// depth.
            /// </summary>
            double AVGCycles = 0;
            /// <summary>
            /// Depth the accumulators were built for; a different depth forces new, zeroed
            /// accumulators.
            /// </summary>
            int prevAVGDepth;
            public FFTMKLF()
            {
                Init(1024);
            }

            /// <summary>
            /// Frees any existing descriptor, then creates and commits a new one with the same
            /// settings as MKL_FFT_R2C.
            /// </summary>
            public void Init(int fftLength)
            {
                if (des_handle != IntPtr.Zero)
                {
                    MKL_FFT_Error(DftiFreeDescriptor(ref des_handle), "DftiFreeDescriptor() ");
                }

                // In a 32-bit process, a length under 3000 causes a one-second pause before the
                // descriptor is built.
                if (IntPtr.Size != 8 && fftLength < 3000)
                {
                    Thread.Sleep(1000);
                }

                MKL_Set_Interface_Layer(0);
                MKL_Set_Threading_Layer(1);

                MKL_FFT_Error(DftiCreateDescriptor(ref des_handle, (int)DFTI_CONFIG_VALUE.DFTI_SINGLE, (int)DFTI_CONFIG_VALUE.DFTI_REAL, 1, fftLength), "DftiCreateDescriptor() ");
                MKL_FFT_Error(DftiSetValue(des_handle, (int)DFTI_CONFIG_PARAM.DFTI_PLACEMENT, (int)DFTI_CONFIG_VALUE.DFTI_NOT_INPLACE), "DftiSetValue() ");
                MKL_FFT_Error(DftiSetValue(des_handle, (int)DFTI_CONFIG_PARAM.DFTI_CONJUGATE_EVEN_STORAGE, (int)DFTI_CONFIG_VALUE.DFTI_COMPLEX_COMPLEX), "DftiSetValue() ");
                MKL_FFT_Error(DftiCommitDescriptor(des_handle), "DftiCommitDescriptor() ");

                // FFTLength is stored only after every native step has succeeded, since an
                // exception above skips this assignment.
                this.FFTLength = fftLength;

            }

            /// <summary>
            /// Frees the native descriptor when the object is collected; a nonzero status would
            /// throw from the finalizer.
            /// </summary>
            ~FFTMKLF()
            {
                if (des_handle != IntPtr.Zero)
                {
                    MKL_FFT_Error(DftiFreeDescriptor(ref des_handle), "DftiFreeDescriptor() ");
                }
            }

            /// <summary>
            /// Returns a one-sided spectrum of FFTLength/2 bins, covering bins 0 to N/2-1. A length
            /// change rebuilds the descriptor. AVG_Depth 0 disables and clears averaging. Result
            /// types other than Power and Complex return null.
            /// </summary>
            public override FFTResult ForwardR2C_AVG(double[] Data, WindowType windowType, int AVG_Depth, ResultType resultType)
            {
                // A length change rebuilds the descriptor, so the accumulator-size check below
                // compares against the new FFTLength.
                if (Data.Length != FFTLength)
                {
                    this.Init(Data.Length);
                }

                if (AVG_Depth == 0 && AverageData_RE != null)
                {
                    AverageData_RE = null;
                    AverageData_IM = null;
                    AVGCycles = 0;
                }

                // New accumulators and a zero count are made on the first averaged call, after a
                // length change, or after a depth change.
                if (AVG_Depth != 0 && (AverageData_RE == null || AverageData_RE.Length != FFTLength || prevAVGDepth != AVG_Depth))
                {
                    AverageData_RE = new double[FFTLength];
                    AverageData_IM = new double[FFTLength];
                    AVGCycles = 0;
                    prevAVGDepth = AVG_Depth;
                }


                float[] inputData = WindowFloat(Data, windowType);
                // Sized for N/2+1 interleaved pairs; only the first N/2 pairs are read below, so
                // the pair at index N/2 is not returned.
                float[] resultCOMP = new float[inputData.Length + 2];
                MKL_FFT_Error(DftiComputeForward(des_handle, inputData, resultCOMP), "DftiComputeForward() ");

                double[] resultReal = null;
                double[] resultCOMP_RE = null;
                double[] resultCOMP_IM = null;



                if (resultType == ResultType.Power)
                {
                    resultReal = new double[FFTLength / 2];
                }
                else if (resultType == ResultType.Complex)
                {
                    resultCOMP_RE = new double[FFTLength / 2];
                    resultCOMP_IM = new double[FFTLength / 2];
                }


                // powerScale = 4·A²/N², so amplitudeScale = 2A/N. For A=1 and N=1024 these are
                // 4/1048576 and 2/1024.
                double powerScale = Compensation.Amplitude * Compensation.Amplitude * 4.0 / ((double)FFTLength * FFTLength);
                double amplitudeScale = Math.Sqrt(powerScale);
                // Taken once per block, so every bin of the block that fills the depth still sums.
                bool averagingFull = AVGCycles >= AVG_Depth;

                for (int i = 0; i < FFTLength / 2; i++)
                {
                    double valre = resultCOMP[i * 2];
                    double valim = resultCOMP[i * 2 + 1];
                    if (AVG_Depth != 0)
                    {
                        if (averagingFull)
                        {
                            // Once full, the stored sum S becomes S + x − S/depth, an exponential
                            // average. With depth 4, the output S'/4 equals 0.75 × the old mean +
                            // 0.25 × x.
                            AverageData_RE[i] = AverageData_RE[i] + (valre - (AverageData_RE[i] / AVGCycles));
                            AverageData_IM[i] = AverageData_IM[i] + (valim - (AverageData_IM[i] / AVGCycles));
                        }
                        else
                        {
                            AverageData_RE[i] = AverageData_RE[i] + valre;
                            AverageData_IM[i] = AverageData_IM[i] + valim;
                            // The count is incremented at bin 0, before the division below, so
                            // every bin of this block divides by the same updated count.
                            if (i == 0) AVGCycles++;
                        }
                        // While filling, this is the plain mean of the blocks so far; after the
                        // third block it is the sum divided by 3.
                        valre = AverageData_RE[i] / AVGCycles;
                        valim = AverageData_IM[i] / AVGCycles;
                        if (resultType == ResultType.Power)
                        {
                            resultReal[i] = (valre * valre + valim * valim) * powerScale;
                        }
                        else if (resultType == ResultType.Complex)
                        {
                            resultCOMP_RE[i] = valre * amplitudeScale;
                            resultCOMP_IM[i] = valim * amplitudeScale;
                        }
                    }
                }
                // Without averaging, the raw bins are scaled directly, with the same scale factors
                // as above.
                if (AVG_Depth == 0)
                {
                    for (int i = 0; i < FFTLength / 2; i++)
                    {
                        double valre = resultCOMP[i * 2];
                        double valim = resultCOMP[i * 2 + 1];
                        if (resultType == ResultType.Power)
                        {
                            resultReal[i] = (valre * valre + valim * valim) * powerScale;
                        }
                        else if (resultType == ResultType.Complex)
                        {
                            resultCOMP_RE[i] = valre * amplitudeScale;
                            resultCOMP_IM[i] = valim * amplitudeScale;
                        }
                    }
                }
                // The DC bin has no mirrored half, so power is reduced by 4 and complex parts by
                // 2. DC complex therefore ends up scaled by A/N, not 2A/N.
                if (resultReal != null)
                {
                    resultReal[0] = resultReal[0] / 4;
                }
                if (resultCOMP_RE != null)
                {
                    resultCOMP_RE[0] = resultCOMP_RE[0] / 2;
                }
                if (resultCOMP_IM != null)
                {
                    resultCOMP_IM[0] = resultCOMP_IM[0] / 2;
                }
                if (resultType == ResultType.Power)
                {
                    return new FFTResult(resultReal, Compensation);
                }
                else if (resultType == ResultType.Complex)
                {
                    return new FFTResult(resultCOMP_RE, resultCOMP_IM, Compensation);
                }
                // Reached for any result type other than Power or Complex; the FFT has still run
                // and updated any averaging state.
                return null;
            }


            /// <summary>
            /// Unaveraged power spectrum of N/2 bins that ignores the caller's averaging state.
            /// </summary>
            public override FFTResult ForwardR2C(double[] Data, WindowType windowType, ResultType resultType)
            {
                // Dropping the accumulators makes the next averaged call rebuild them from zero,
                // because a null AverageData_RE triggers a reset there.
                if (prevAVGDepth > 0)
                {
                    prevAVGDepth = 0;
                    AverageData_RE = null;
                    AverageData_IM = null;
                }

                if (Data.Length != FFTLength)
                {
                    this.Init(Data.Length);
                }



                float[] inputData = WindowFloat(Data, windowType);

                float[] resultCOMP = new float[inputData.Length + 2];
                MKL_FFT_Error(DftiComputeForward(des_handle, inputData, resultCOMP), "DftiComputeForward() ");

                double[] result = new double[FFTLength / 2];



                // Fixed factor 16/N², which does not depend on Compensation; for N=1024 it is
                // 16/1048576.
                double powerScale = 16.0 / ((double)FFTLength * FFTLength);

                for (int i = 0; i < FFTLength / 2; i++)
                {
                    double valre = resultCOMP[i * 2];
                    double valim = resultCOMP[i * 2 + 1];


                    result[i] = (valre * valre + valim * valim) * powerScale;
                }

                return new FFTResult(result, Compensation);
            }
        }
    }
}
