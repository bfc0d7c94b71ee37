/*
 * Collects mono audio from a capture driver and hands it out as fixed-length frames.
 * Capture_DataAvailable or SetData puts the first channel of incoming data into the concurrent
 * queue buffer. Buffer drains that queue, waiting until enough samples arrive. SlidingBuffer,
 * ReadChunked and SyncBuffer move the drained samples into slidingBuffer, where frames are cut.
 * SyncBuffer also shifts each frame to line up with a trigger template and can average frames.
 * Driver subclasses override Start, Stop, SetDevice and SetSampling.
 */
using NAudio.Dsp;
using NAudio.Wave;
using milaNo.UI.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace milaNo.SoundIO
{
    /// <summary>
    /// Lets XML serialization handle these driver subclasses wherever a SoundRecorder is declared.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(SoundRecorderWASAPIEx))]
    [System.Xml.Serialization.XmlInclude(typeof(SoundRecorderASIO))]
    [System.Xml.Serialization.XmlInclude(typeof(SoundRecorderDUMMY))]
    [System.Xml.Serialization.XmlInclude(typeof(SoundRecorderWASAPIGlobal))]
    [System.Xml.Serialization.XmlInclude(typeof(SoundRecorderMME))]
    [System.Xml.Serialization.XmlInclude(typeof(SoundRecorderWASAPIShared))]
    public class SoundRecorder : SignalGen
    {
        private ListItemList _Device = new ListItemList();

        public ListItemList Device
        {
            get { return _Device; }
            set { _Device = value; }
        }

        public long BufferStart;
        /// <summary>
        /// Number of frames currently represented by the FastMean sum in AvgSignal.
        /// </summary>
        public double AVGCount = 0;
        public ListItemList SampleRate { get; set; } = new ListItemList();

        public ListItemList BitDepth { get; set; } = new ListItemList();

        /// <summary>
        /// filterDepth from the previous SyncBuffer call; a different value restarts the average.
        /// </summary>
        int prevMaxAVG = 0;

        public enum FilterType
        {
            None = 0,
            FastMean = 2,
        }
        public enum TriggerSource
        {
            Average = 1,
            LastMatch = 2,
        }

        [System.Xml.Serialization.XmlIgnore]
        public ConcurrentQueue<double> buffer = new ConcurrentQueue<double>();
        [System.Xml.Serialization.XmlIgnore]
        Queue<double> slidingBuffer = new Queue<double>();

        /// <summary>
        /// Template SyncBuffer matches against; its initial length of 10 makes the first call with
        /// any other trigger step cut a new one.
        /// </summary>
        public double[] TriggerSignal = new double[10];
        /// <summary>
        /// Running sum of frames for FastMean, divided by AVGCount on output.
        /// </summary>
        public double[] AvgSignal = new double[10];
        public double MaxAvg = 1000;
        /// <summary>
        /// Reset to false by ReadChunked when it stops on cancellation.
        /// </summary>
        public volatile bool CANCEL = false;

        /// <summary>
        /// Decoding settings read by Capture_DataAvailable; blockSize is the byte count of one
        /// frame across all channels.
        /// </summary>
        internal int bitDepth;
        public int Fs;
        internal int channels;
        internal int blockSize;
        internal WaveFormatEncoding format;

        /// <summary>
        /// Subscribes to Device changes so that a new Value reruns SetSampling.
        /// </summary>
        public SoundRecorder()
        {
            SetDevice();
        }

        public virtual void Start()
        {

        }

        public virtual void Stop()
        {

        }

        public virtual void SetDevice()
        {
            Device.PropertyChanged += Device_PropertyChanged;
        }

        public virtual void SetSampling()
        {

        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Value changes matter. Errors from SetSampling are shown in a message box rather
            // than passed to the caller.
            if (e.PropertyName != "Value") return;
            try
            {
                SetSampling();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// A deserialized recorder needs its Device handler attached and sampling refreshed before
        /// the base step. Failures are shown, not thrown.
        /// </summary>
        public override void Deserialized()
        {
            try
            {
                SetDevice();
                SetSampling();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            base.Deserialized();
        }

        /// <summary>
        /// Appends at least slideLength new samples (Buffer may return more) and tops up to 2048.
        /// If at least length samples are held, it then drops the oldest so exactly length remain;
        /// otherwise all are kept. Example: length 4096 with 5000 held drops 904. The result wraps
        /// slidingBuffer itself, not a copy.
        /// </summary>
        public AudioBuffer SlidingBuffer(int length, int slideLength, CancellationToken ABORT)
        {
            lock (slidingBuffer)
            {
                foreach (var v in Buffer(slideLength, ABORT))
                {
                    slidingBuffer.Enqueue(v);
                }
                // Ensures at least 2048 samples are kept, whatever length is, unless ABORT fires.
                while (slidingBuffer.Count < 2048 && !ABORT.IsCancellationRequested)
                {
                    foreach (var v in Buffer(slideLength, ABORT))
                    {
                        slidingBuffer.Enqueue(v);
                    }
                }

                int totalLength = slidingBuffer.Count;
                if (totalLength >= length)
                {
                    for (int i = 0; i < totalLength - length; i++)
                    {
                        slidingBuffer.Dequeue();
                    }
                }
            }
            return new AudioBuffer() { QueueBuffer = slidingBuffer, Length = slidingBuffer.Count(), IsArray = false };
        }

        public bool CanSync(int length, int slideLength)
        {
            // Needs held plus pending samples above half of length minus slideLength; length 4096
            // and slideLength 1024 need more than 1536.
            if (slidingBuffer.Count + buffer.Count > (length - slideLength) / 2)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Moves Length samples into slidingBuffer in requests of at most 1000. Returns false if
        /// cancelled before finishing, true otherwise. A request can yield more than asked, so more
        /// than Length may be read.
        /// </summary>
        private bool ReadChunked(int Length, CancellationToken ABORT)
        {
            int chunkSize = Length;
            int remaining = Length;
            if (chunkSize > 1000) chunkSize = 1000;
            while (remaining > 0)
            {
                if (ABORT.IsCancellationRequested)
                {
                    CANCEL = false;
                    return false;
                }
                var newData = Buffer(chunkSize, ABORT);
                // Count drives the lazy Select, which is what enqueues each sample; the count then
                // lowers remaining.
                remaining -= newData.Select(a =>
                {
                    slidingBuffer.Enqueue(a);
                    return 0;
                }).Count();
            }
            return true;
        }
        /// <summary>
        /// Returns a length-sample frame shifted so the best match for TriggerSignal sits at its
        /// centre, optionally averaged with earlier frames. Returns null if cancelled while
        /// reading. triggerStep is length / triggerResolution: length 4800 and resolution 10 give
        /// 480, so the template is the 480 samples around the frame's middle.
        /// </summary>
        public AudioBuffer SyncBuffer(int length, int slideLength, FilterType filterType, int filterDepth, TriggerSource triggerSource, int triggerResolution, CancellationToken ABORT)
        {
            MaxAvg = filterDepth;
            int triggerStep = length / triggerResolution;
            int todoLength = triggerStep / 2;
            // An empty buffer needs a whole frame read; otherwise half a step more is read while
            // fewer than length plus half a step are held.
            if (slidingBuffer.Count() == 0) todoLength = length;
            if (slidingBuffer.Count() < (length + triggerStep / 2) && ReadChunked(todoLength, ABORT) == false) { return null; }

            // Template length follows triggerStep. When it changes, a new template is cut from the
            // middle of the held data and the average restarts.
            if (TriggerSignal.Length != triggerStep)
            {
                TriggerSignal = slidingBuffer.Skip(length / 2 - triggerStep / 2).Take(triggerStep).ToArray();
                AvgSignal = new double[length];
                AVGCount = 0;
            }
            if (prevMaxAVG != filterDepth || AvgSignal == null)
            {
                prevMaxAVG = filterDepth;
                AvgSignal = new double[length];
                AVGCount = 0;
            }


            double[] fixedBuffer = slidingBuffer.ToArray();
            int TriggerIndex = 0;
            // If no score falls below this, TriggerIndex stays 0 and the drop loop below removes
            // nothing.
            double bestMatch = 100000;
            double[] outBuffer;
            double currentError = 0;
            // With length 4800 and step 480, starts 2160 through 4559 are tried (fewer if less
            // data is held). Each is scored by summed absolute difference.
            int lowerLimit = length / 2 - triggerStep / 2;
            int higherLimit = Math.Min((length + triggerStep / 2), fixedBuffer.Length) - triggerStep;
            for (int i = lowerLimit; i < higherLimit; i++) //starts after because of the offset to the left and ends before so to have data.
            {
                for (int j = 0; j < TriggerSignal.Length; j++)
                {
                    currentError += Math.Abs(fixedBuffer[i + j] - TriggerSignal[j]);
                }
                if (bestMatch > currentError)
                {
                    bestMatch = currentError;
                    // Stores the centre of the matched stretch, not its start.
                    TriggerIndex = i + triggerStep / 2;
                }
                currentError = 0;
            }
            devStats.Add(bestMatch);
            // Drops samples so the match centre lands at index length/2. A match starting at 2200
            // has centre 2440, so 40 are dropped.
            for (int i = 0; i < TriggerIndex - length / 2; i++)
            {
                slidingBuffer.Dequeue();
            }
            // After the shift the frame needs more than length samples; the shortfall plus 10 is
            // read.
            if (slidingBuffer.Count() <= length && ReadChunked(length - slidingBuffer.Count() + 10, ABORT) == false) { return null; }

            outBuffer = new double[1];
            if (filterType == FilterType.FastMean)
            {
                // With filterDepth D, the count rises 1, 2, ... as a plain mean until it reaches
                // D-1. From then on, each call shrinks the sum to D-2 frames' worth and adds the
                // new frame. The output keeps (D-2)/(D-1) of the previous average and weighs the
                // new frame 1/(D-1). With D 4 the newest frame gets weight 1/3; with D 1 or 2 the
                // output is the new frame alone.
                double TARGETCOUNT = MaxAvg - 0.5;
                // Shrinks the sum when filterDepth is lowered below the current count; an empty sum
                // has nothing to shrink.
                while (AVGCount > 0 && AVGCount + 1 > TARGETCOUNT)
                {
                    var i = 0;
                    foreach (var y in slidingBuffer)
                    {
                        AvgSignal[i] -= AvgSignal[i] / AVGCount;
                        i++;
                        if (i >= length)
                        {
                            break;
                        }
                    }
                    AVGCount--;
                }
                // Adds the first length held samples into the sum; more than length are held at
                // this point, so every slot gets a sample.
                var index = 0;
                foreach (var y in slidingBuffer)
                {
                    if (AVGCount > TARGETCOUNT)
                    {
                        AvgSignal[index] -= AvgSignal[index] / AVGCount;
                        AvgSignal[index] += y;
                    }
                    else
                    {
                        AvgSignal[index] += y;
                    }
                    index++;
                    if (index >= length)
                    {
                        break;
                    }
                }
                AVGCount++;
                // ToArray gives a new array, so later updates to AvgSignal do not change a
                // returned frame.
                outBuffer = AvgSignal.Select(a => a / AVGCount).ToArray();
                if (AVGCount > TARGETCOUNT)
                {
                    AVGCount = MaxAvg;
                }
            }
            if (filterType == FilterType.None)
            {
                // Without filtering, the frame is the first length held samples, already aligned.
                outBuffer = slidingBuffer.Take(length).ToArray();
            }
            // Average mode matches later frames against the frame returned (the averaged shape,
            // or the raw frame with no filter); LastMatch uses the newest raw frame.
            if(triggerSource== TriggerSource.Average)
            {
                TriggerSignal = outBuffer.Skip(length / 2 - triggerStep / 2).Take(triggerStep).ToArray();
            }
            else
            {
                TriggerSignal = slidingBuffer.Skip(length / 2 - triggerStep / 2).Take(triggerStep).ToArray();
            }

            // Once more than three slides are held, the two oldest slides go. With slideLength
            // 1024, 2048 samples are dropped when over 3072 are held.
            if (slidingBuffer.Count > 3 * slideLength)
            {
                for (int i = 0; i < 2 * slideLength; i++)
                {
                    slidingBuffer.Dequeue();
                }
            }

            return new AudioBuffer() { ArrayBuffer = outBuffer, IsArray = true, Length = outBuffer.Length };
        }

        /// <summary>
        /// Takes every sample queued, sleeping 20 ms whenever the queue is empty and fewer than
        /// minLength have arrived, so it can return more than minLength. On cancellation it returns
        /// what it has, possibly fewer.
        /// </summary>
        public List<double> Buffer(int minLength, CancellationToken ABORT)
        {
            int size = 0;
            List<double> tmpBuffer = new List<double>();
            double tmp = 0;
            while (ABORT.IsCancellationRequested == false)
            {
                if (buffer.TryDequeue(out tmp))
                {
                    tmpBuffer.Add(tmp);
                    size++;
                }
                else
                {
                    if (size >= minLength)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                }
            }
            return tmpBuffer;
        }

        /// <summary>
        /// Frame backed by either a queue (IsArray false) or an array (IsArray true); readers pick
        /// by IsArray.
        /// </summary>
        public class AudioBuffer
        {
            [System.Xml.Serialization.XmlIgnore]
            public Queue<double> QueueBuffer;
            [System.Xml.Serialization.XmlIgnore]
            public double[] ArrayBuffer;

            public int Length;
            public bool IsArray;
            public AudioBuffer()
            {
                QueueBuffer = new Queue<double>();
                ArrayBuffer = new double[1];
                Length = 0;
                IsArray = true;
            }

            /// <summary>
            /// Copies the whole source when dest has the same length, otherwise its last
            /// dest.Length samples. dest must not be longer than the source.
            /// </summary>
            public void CopyTailTo(double[] dest)
            {
                int len = ArrayBuffer.Length;
                if (IsArray == false)
                {
                    len = QueueBuffer.Count;
                }
                int destLen = dest.Length;
                if (destLen == len)
                {
                    if (IsArray)
                    {
                        Array.Copy(ArrayBuffer, 0, dest, 0, dest.Length);
                    }
                    else
                    {
                        QueueBuffer.CopyTo(dest, 0);
                    }
                }
                else
                {
                    if (IsArray)
                    {
                        Array.Copy(ArrayBuffer, ArrayBuffer.Length - destLen, dest, 0, destLen);
                    }
                    else
                    {
                        var buff = QueueBuffer.ToArray();
                        Array.Copy(buff, buff.Length - destLen, dest, 0, destLen);
                    }
                }
            }
        }

        /// <summary>
        /// Best-match score from each SyncBuffer call, one per frame.
        /// </summary>
        private List<double> devStats = new List<double>();

        /// <summary>
        /// Feed the same pending queue the capture callback fills.
        /// </summary>
        internal void SetData(double data)
        {
            buffer.Enqueue(data);
        }

        internal void SetData(IEnumerable<double> data)
        {
            foreach (var d in data)
                buffer.Enqueue(d);
        }

        /// <summary>
        /// Dividing by 32767 maps 16-bit samples to about plus or minus 1.
        /// </summary>
        internal double shortVal = short.MaxValue;
        /// <summary>
        /// Enqueues only channel 0 of each frame. The branch follows bitDepth and format: 16-bit,
        /// 32-bit float, or any other depth read as integer data.
        /// </summary>
        internal void Capture_DataAvailable(object sender, WaveInEventArgs e)
        {
            int frames = e.BytesRecorded / blockSize;
            if (bitDepth == 16)
            {
                WaveBuffer waveInBuffer = new WaveBuffer(e.Buffer);
                // Frame i starts at sample i * channels.
                for (int i = 0; i < frames; i++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        if (ch > 0) continue;
                        var value = waveInBuffer.ShortBuffer[i * channels + ch] / shortVal;
                        buffer.Enqueue(value);
                    }
                }
            }
            else if (bitDepth == 32 && format == WaveFormatEncoding.IeeeFloat)
            {
                WaveBuffer floatInBuffer = new WaveBuffer(e.Buffer);
                float value = 0;
                for (int i = 0; i < frames; i++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        if (ch > 0) continue;
                        value = floatInBuffer.FloatBuffer[i * channels + ch];
                        buffer.Enqueue(value);
                    }
                }
            }
            else
            {
                // Bytes per sample: 3 for 24-bit, 4 for 32-bit integer data.
                int intLen = blockSize / channels;
                int intVal = 0;
                for (int i = 0; i < frames; i++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        if (ch > 0) continue;

                        // Reads the sample's three high little-endian bytes into the top three
                        // bytes of an int, so dividing by 2^31 maps full scale to about plus or
                        // minus 1.
                        int top = (i * channels + ch) * intLen + intLen - 1;
                        // Example: 24-bit bytes 00 00 40 give 0x40000000, which yields 0.5. A top
                        // byte of 0x80 or more lands in the sign bit and yields a negative value.
                        intVal = (e.Buffer[top] << 24) | (e.Buffer[top - 1] << 16) | (e.Buffer[top - 2] << 8);
                        buffer.Enqueue(intVal / 2.147483648E9);
                    }
                }
            }
        }
    }
}
