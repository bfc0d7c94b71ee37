/*
 * Runs a live spectrum analyzer: a reader thread pulls sample blocks from the recorder, a pool of
 * FFT threads transforms them in turn, and one processing thread turns each result into a display
 * span, draws it and streams it to web clients, while the UI frame event shows the drawn bitmap.
 * Stages hand work on through ManualResetEventSlim gates and the shared audioBuffer, FFTThread
 * index and plot layer 0. InitThreads starts the flow and KillThreads stops it; a change of
 * FFTResolution stops and restarts the whole pipeline. Plot events also add, move and remove
 * frequency markers kept in the model.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using milaNo.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using static SA01.FFTAnalyzer.FFTAnalyzerModel;
using static SA01.FFTAnalyzer.FFTAnalyzerController;
using Imaging = System.Windows.Media.Imaging;
using BindingFlags = System.Reflection.BindingFlags;
using milaNo.FFT;
using static milaNo.FFT.MKLWrapper;
using milaNo.UI.AudioPlotter;
namespace SA01.FFTAnalyzer
{
    public class FFTAnalyzerController : IDisposable
    {
        /// <summary>
        /// Shared state type for both the recorder (RecordingState) and the worker threads
        /// (ProcessingState); only Ready allows a start, and only Alive allows a stop.
        /// </summary>
        public enum FFTThreadState
        {
            Ready = 0,
            Starting = 2,
            Alive = 4,
            Shutdown = 6
        }
        public FFTAnalyzerModel Settings;
        public AudioPlotter ap;
        /// <summary>
        /// Written by the reader thread and read by whichever FFT thread is chosen next; it is
        /// replaced as a whole, never filled in place, by this class.
        /// </summary>
        private volatile milaNo.SoundIO.SoundRecorder.AudioBuffer audioBuffer = new milaNo.SoundIO.SoundRecorder.AudioBuffer();
        milaNo.UI.SignalAnalyzer.Display saDisplay = new milaNo.UI.SignalAnalyzer.Display();
        public volatile FFTThreadState RecordingState = FFTThreadState.Ready;
        /// <summary>
        /// Noise compensation of the latest FFT result, handed from the FFT thread to the
        /// processing thread for the next ViewSpan.
        /// </summary>
        double ENBW = 1;
        AudioPlotter.AxisStorage axisStorage;
        public WebServer webServer;
        /// <summary>
        /// Counter that gates resending the axis description in WebChart once it reaches 200; it
        /// starts there.
        /// </summary>
        volatile int SendChart = 200;
        public FFTAnalyzerController(FFTAnalyzerModel model, AudioPlotter audioPlotter)
        {
            ap = audioPlotter;
            Settings = model;
            Settings.PropertyChanged += Settings_PropertyChanged;
        }
        /// <summary>
        /// A resolution change is confirmed at once when no worker runs; otherwise the workers are
        /// stopped first, the display and the plotter's X position cache are discarded because
        /// their sizes depend on the resolution, and the pipeline is started again. If stopping
        /// fails the change stays unconfirmed.
        /// </summary>
        private void Settings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FFTResolution")
            {
                if (ProcessingState == FFTThreadState.Ready)
                {
                    Settings.FFTResolution.ConfirmChange();
                    return;
                }
                if (KillThreads())
                {
                    Settings.FFTResolution.ConfirmChange();
                    saDisplay = new milaNo.UI.SignalAnalyzer.Display();
                    ap.Val2PointXCache = null;
                    StartFFT();
                    if (!InitThreads())
                        MessageBox.Show("Can't start :(");
                }
                else
                {
                    MessageBox.Show("Can't stop :(");
                }
            }
        }

        private List<Thread> FFTThreads = new List<Thread>();


        public void SubscribeRender()
        {
            CompositionTargetEx.FrameUpdating += CompositionTargetEx_FrameUpdating;
        }
        volatile bool CanDisplay;
        /// <summary>
        /// Runs on the UI thread once per frame. It only shows a bitmap the processing thread has
        /// finished, then sets DisplayLock so that thread may draw the next one; the two flags keep
        /// drawing and showing from overlapping.
        /// </summary>
        private void CompositionTargetEx_FrameUpdating(object sender, RenderingEventArgs e)
        {
            if (CanDisplay)
            {
                CanDisplay = false;
                Display();
                DisplayLock.Set();
            }
        }

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Only a Ready recorder is started. The recorder is created fresh from the factory each
        /// time; if creation or Start throws, the error is shown and the state returns to Ready so
        /// a later call can try again.
        /// </summary>
        public bool StartRecorder()
        {
            if (RecordingState != FFTThreadState.Ready)
                return false;
            RecordingState = FFTThreadState.Starting;

            try
            {
                Settings.Recorder = Settings.RecorderFactory.CreateInstance();
                Settings.Recorder.Start();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
                RecordingState = FFTThreadState.Ready;
                return false;
            }
            RecordingState = FFTThreadState.Alive;
            return true;
        }
        /// <summary>
        /// Does nothing unless the recorder is Alive; the state passes through Shutdown while Stop
        /// runs and ends at Ready.
        /// </summary>
        public void StopRecorder()
        {
            if (RecordingState != FFTThreadState.Alive)
                return;
            RecordingState = FFTThreadState.Shutdown;
            if (Settings.Recorder != null)
                Settings.Recorder.Stop();
            RecordingState = FFTThreadState.Ready;
        }

        /// <summary>
        /// Creates a new WebServer and a placeholder layer whose three arrays are the same
        /// 10-element block, to be replaced by the first FFT result. Handlers are removed before
        /// being added so calling this again, as a resolution change does, leaves one subscription
        /// each.
        /// </summary>
        public bool StartFFT()
        {
            webServer = new WebServer();

            double[] dummy = new double[10];

            ap.SetLayer("zzz", Brushes.Black, Brushes.Transparent, dummy, dummy, dummy, AudioPlotter.GraphTypes.BarsQFIB);

            ap.OnChange -= Ap_OnChange;
            ap.OnDoubleClick -= Ap_OnDoubleClick;
            ap.OnChange += Ap_OnChange;
            ap.OnDoubleClick += Ap_OnDoubleClick;
            return true;
        }

        /// <summary>
        /// Only the name "!" adds a marker. It takes the lowest name from M1 to M99 not already
        /// used by a control point; if the model already holds that name, nothing is added.
        /// Example: with M1 and M3 on the plot, M2 is added at the clicked frequency.
        /// </summary>
        private void Ap_OnDoubleClick(string Name, double dB, double F, double Q)
        {
            var markers = ap.ControlPoints.Where(a => a.Key.StartsWith("M")).Select(a => a.Key).ToList();
            if (Name == "!")
            {
                for (int i = 1; i < 100; i++)
                {
                    string m = "M" + i.ToString();
                    if (!markers.Contains(m))
                    {
                        if (!Settings.Markers.TryAdd(m, F))
                            break;
                        ap.ControlPoints.Add(m, new AudioPlotter.ControlPoint() { dB = dB, F = F, Q = 20, Style = ControlPointControl.CPType.FreeOneWay, Description = "zz" });
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Names starting with "M" store or update the marker's frequency; names starting with
        /// "--M" remove the marker, so "--M2" removes M2. Other names are ignored.
        /// </summary>
        private void Ap_OnChange(string Name, double dB, double F, double Q)
        {
            if (Name.StartsWith("M"))
            {
                if (!Settings.Markers.ContainsKey(Name))
                {
                    Settings.Markers.TryAdd(Name, F);
                }
                else
                {
                    Settings.Markers[Name] = F;
                }
            }
            else if (Name.StartsWith("--M"))
            {
                if (Settings.Markers.ContainsKey(Name.Replace("--M", "M")))
                {
                    Settings.Markers.TryRemove(Name.Replace("--M", "M"), out var _);
                }
            }
        }

        /// <summary>
        /// Unsubscribes from plot and frame events before stopping, so no handler runs against a
        /// shutting-down pipeline.
        /// </summary>
        public void Dispose()
        {
            ap.OnChange -= Ap_OnChange;
            ap.OnDoubleClick -= Ap_OnDoubleClick;
            CompositionTargetEx.FrameUpdating -= CompositionTargetEx_FrameUpdating;

            StopRecorder();
            KillThreads();
        }

        public class FFTThreadParams
        {
            public int ThreadNo;
            public CancellationToken CancelToken;
            public FFTThreadParams()
            {
            }
        }
        public volatile FFTThreadState ProcessingState = FFTThreadState.Ready;

        volatile int FFTThread = 0;
        /// <summary>
        /// Set by the UI frame after a bitmap is shown; the processing thread waits on it before
        /// drawing the next one.
        /// </summary>
        private ManualResetEventSlim DisplayLock = new ManualResetEventSlim(true);
        /// <summary>
        /// Set by the reader when a new buffer is ready; only the FFT thread whose number equals
        /// FFTThread resets it and takes the buffer.
        /// </summary>
        private ManualResetEventSlim CanFFT = new ManualResetEventSlim(false);
        /// <summary>
        /// Set by the processing thread once it has finished with plot layer 0, letting the next
        /// FFT result be written there.
        /// </summary>
        private ManualResetEventSlim CanFFT_Out = new ManualResetEventSlim(true);
        /// <summary>
        /// Set by an FFT thread after filling plot layer 0, waking the processing thread.
        /// </summary>
        private ManualResetEventSlim CanProcess = new ManualResetEventSlim(false);
        /// <summary>
        /// Set by an FFT thread once it has copied the buffer, so the reader may fetch the next
        /// block while the FFT runs.
        /// </summary>
        private ManualResetEventSlim CanReadBuffer = new ManualResetEventSlim(false);
        Thread ProcessFFTResult_T;
        Thread BufferRead_T;

        /// <summary>
        /// Reader thread loop. Each pass waits for the previous buffer to be copied, fetches a new
        /// block, advances the round-robin FFTThread index and then signals the FFT threads.
        /// Cancellation is checked on both sides of the wait because KillThreads sets the gate to
        /// wake it.
        /// </summary>
        public void ReadBuffer(object token)
        {
            var tok = (CancellationToken)token;
            while (true)
            {
                if (tok.IsCancellationRequested)
                    break;
                CanReadBuffer.Wait();
                if (tok.IsCancellationRequested)
                    break;
                CanReadBuffer.Reset();

                // Step between blocks in samples, so one block arrives per displayed frame; for
                // example Fs 48000 and FPS 60 give 800.
                int Overlap = (int)(Settings.Recorder.Fs / Settings.FPS);


                // A nonzero AVG_SyncTime overrides AVG_SyncFFT. Example: SyncFFT 4 with SyncTime 0
                // gives Sync 4 and a synced buffer with no filter; SyncTime 8 gives Sync 8 with
                // the FastMean filter. A Sync of 2 or less uses the plain sliding buffer.
                int Sync = Settings.AVG_SyncFFT.IntValue;
                if (Settings.AVG_SyncTime.SafeIntValue != 0)
                {
                    Sync = Settings.AVG_SyncTime.SafeIntValue;
                }

                if (Sync > 2)
                {

                    audioBuffer = Settings.Recorder.SyncBuffer(Settings.FFTResolution.SafeIntValue,
                    Overlap, Settings.AVG_SyncTime.IntValue == 0 ? milaNo.SoundIO.SoundRecorder.FilterType.None : milaNo.SoundIO.SoundRecorder.FilterType.FastMean, Sync,
                    Settings.AVG_SyncTriggerSource.SafeValue, Settings.AVG_SyncTriggerResolution.SafeIntValue, tok);
                }
                else
                {

                    audioBuffer = Settings.Recorder.SlidingBuffer(Settings.FFTResolution.SafeIntValue, Overlap, tok);
                }
                // The index is advanced before CanFFT is set, so the woken thread matches the new
                // value; with three threads the blocks go to threads 1, 2, 0, 1 and so on.
                FFTThread++;
                if (FFTThread >= Settings.ThreadCount)
                {
                    FFTThread = 0;
                }
                CanFFT.Set();
            }
        }
        /// <summary>
        /// One of several FFT workers, each with its own FFT object and scratch buffer. A worker
        /// whose number is not FFTThread loops back to the still-set CanFFT until its turn; after
        /// cancellation the number check is skipped so every worker reaches the exit.
        /// </summary>
        public void DoFFT(object P)
        {
            int oldSize = 0;
            int FFTNo = ((FFTThreadParams)P).ThreadNo;
            var tok = ((FFTThreadParams)P).CancelToken;
            FFTMKLF ft = new FFTMKLF();

            double[] tempBuffer = new double[10];
            while (true)
            {
                CanFFT.Wait();

                if (!tok.IsCancellationRequested)
                {
                    if (FFTThread != FFTNo)
                    {
                        continue;
                    }
                    CanFFT.Reset();
                }



                //FFT
                if (tok.IsCancellationRequested)
                    break;
                if (audioBuffer == null)
                    throw new Exception("Buffer is null... huh?!");

                // Rounds the buffer length down to a power of two; a length of 3000 gives log2 of
                // about 11.55, truncated to 11, so 2048 samples.
                int BufferSize = (int)Math.Pow(2, Math.Truncate(Math.Log(audioBuffer.Length, 2)));
                if (tempBuffer.Length != BufferSize)
                    tempBuffer = new double[BufferSize];
                audioBuffer.CopyTailTo(tempBuffer);
                // Released right after the copy, so the reader can fetch the next block while this
                // thread computes.
                CanReadBuffer.Set();

                var result = ft.ForwardR2C_AVG(tempBuffer, Settings.WindowType.SafeValue, Settings.AVG_SyncFFT.SafeIntValue, FFT.ResultType.Complex);

                // One FFT thread at a time passes the gate and closes it behind itself.
                lock (CanFFT_Out)
                {
                    CanFFT_Out.Wait();

                    if (tok.IsCancellationRequested)
                    {
                        break;
                    }

                    CanFFT_Out.Reset();
                }
                // Past the gate this thread alone writes layer 0 and ENBW until the processing
                // thread sets CanFFT_Out again.
                ENBW = result.Compensation.Noise;

                ap.Layers[0].HasChanges = true;
                if(result.ResultType == FFT.ResultType.Power)
                {
                    ap.Layers[0].GraphType = AudioPlotter.GraphTypes.Line;
                    ap.Layers[0].Magnitude = result.Power;
                    ap.Layers[0].Phase = null;
                }
                else if(result.ResultType == FFT.ResultType.Complex)
                {
                    ap.Layers[0].GraphType = AudioPlotter.GraphTypes.Bars;
                    ap.Layers[0].Magnitude = result.RE;
                    ap.Layers[0].Phase = result.IM;
                }

                // The frequency axis is rebuilt only when the size differs from this thread's last
                // one; each worker keeps its own oldSize.
                if (BufferSize != oldSize)
                {
                    ap.Layers[0].Frequency = ft.FFTFrequency(BufferSize, Settings.Recorder.Fs);
                    oldSize = BufferSize;
                }

                CanProcess.Set();
            }
        }

        /// <summary>
        /// Processing thread loop. It snapshots the markers into a new dictionary, builds a span
        /// from layer 0, inserts it into the display average, waits for the UI to show the previous
        /// bitmap, draws the new one, serves web clients and only then reopens CanFFT_Out, so layer
        /// 0 stays unchanged while it is read.
        /// </summary>
        public void ProcessFFTResult(object token)
        {
            var tok = (CancellationToken)token;
            while (!tok.IsCancellationRequested)
            {
                CanProcess.Wait();
                if (tok.IsCancellationRequested) break;
                CanProcess.Reset();
                var span = new milaNo.UI.SignalAnalyzer.ViewSpan(
                    ap.Layers[0].Magnitude,
                    ap.Layers[0].Phase,
                    Settings.Recorder.Fs,
                    ap.Layers[0].Magnitude.Length * 2,
                    Settings.AVG_VBW.IntValue,
                    ap.GetVal2PointCache(ap.Layers[0].Frequency),
                    Settings.Markers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                    Settings.AVG_Bins.SafeIntValue,
                    ENBW
                );



                saDisplay.Insert(span, Settings.AVG_ViewFFT.SafeIntValue);
                DisplayLock.Wait();
                if (tok.IsCancellationRequested) break;
                DisplayLock.Reset();
                ap.DrawLayerBitMap(saDisplay.Current, ap.Axis.X[ap.Layers[0].XAxisKind], ap.Axis.Y[ap.Layers[0].YAxisKind], true, true);

                WebChart();

                CanFFT_Out.Set();
                // Raised last, after drawing and web output, so the UI frame never shows a
                // half-drawn bitmap.
                CanDisplay = true;
            }
        }

        /// <summary>
        /// Drains all pending web messages first. A Resize sets the web image size, recomputes the
        /// grid for that size and sends the axis with the span X positions. Chart data is sent only
        /// after a Resize has stored axisStorage.
        /// </summary>
        private void WebChart()
        {
            while (true)
            {
                var msg = webServer.Peek<WebMessage>();
                if (msg == null)
                    break;

                if (msg.Category == "Resize")
                {
                    var received = webServer.Receive<WebMessage<dynamic>>();

                    ap.phosphorSettings.ImageWidth = (int)received.Data.Width;
                    ap.phosphorSettings.ImageHeight = (int)received.Data.Height;

                    double axisWidth = (double)received.Data.Width;
                    double axisHeight = (double)received.Data.Height;

                    var chartInfo = ap.GridCalc(axisWidth, axisHeight, ap.Settings);
                    axisStorage = chartInfo.axisStorage;
                    SendChart = 0;
                    webServer.Send(new
                    {
                        Category = "ChartAxis",
                        ChartInfo = chartInfo,
                        Width = saDisplay.Current.Span.Select(a => a.XPos).ToArray()
                    });
                }
                else
                {
                    // No other category is handled; it is taken off the queue so the next is read.
                    webServer.Receive<WebMessage>();
                }
            }

            if (axisStorage != null)
            {
                var data = ap.DrawLayerWeb(saDisplay.Current, axisStorage.X[ap.Layers[0].XAxisKind], axisStorage.Y[ap.Layers[0].YAxisKind], true, true);
                // The axis sent here is computed from the plotter's own on-screen size, not the
                // web client's.
                if (SendChart >= 200)
                {
                    var chartInfo = ap.GridCalc(ap.ActualWidth, ap.ActualHeight, ap.Settings);
                    SendChart = 0;
                    webServer.Send(new
                    {
                        Category = "ChartAxis",
                        ChartInfo = chartInfo
                    });
                }
                webServer.Send(new
                {
                    Category = "ChartData",
                    Data = data
                });
            }
        }

        /// <summary>
        /// Receives the current span's readings each time the display is refreshed, on the UI
        /// thread.
        /// </summary>
        public Action<string> ShowStats;

        /// <summary>
        /// Called on the UI thread by the frame handler; it repaints the plotter and passes the
        /// current span's readings to ShowStats when one is set.
        /// </summary>
        public void Display()
        {
            ap.Invalidate(false);
            ShowStats?.Invoke(saDisplay.Current.Readings());
        }

        /// <summary>
        /// A null thread counts as stopped, so threads never started do not block a shutdown.
        /// </summary>
        public bool WaitThread(Thread thread, int timeout)
        {
            if (thread == null || thread.Join(timeout))
                return true;
            return false;
        }
        /// <summary>
        /// Ready returns true at once; Starting or Shutdown returns false. It cancels the token,
        /// sets every gate so no thread stays blocked, and joins the threads with timeouts of 10,
        /// 100, 1000, 10000 and then 100000 ms. A round stops at the first thread that fails to
        /// join. If all rounds fail the state stays Shutdown, so later starts and stops return
        /// false.
        /// </summary>
        public bool KillThreads()
        {
            if (ProcessingState == FFTThreadState.Ready)
                return true;
            if (ProcessingState != FFTThreadState.Alive)
                return false;
            ProcessingState = FFTThreadState.Shutdown;
            int tCount = Settings.ThreadCount;
            cancellationTokenSource.Cancel();
            if (Settings.Recorder != null)
                Settings.Recorder.CANCEL = true;
            Thread.Sleep(10);
            bool ret = true;
            int Timeout = 10;
            for (int i = 0; i < 5; i++)
            {
                ret = true;
                CanReadBuffer.Set();
                CanProcess.Set();
                DisplayLock.Set();
                CanFFT.Set();
                CanFFT_Out.Set();
                ret = ret && WaitThread(BufferRead_T, Timeout);
                ret = ret && WaitThread(ProcessFFTResult_T, Timeout);
                for (int ii = 0; ii < tCount; ii++)
                {
                    ret = ret && WaitThread(FFTThreads[ii], Timeout);
                }
                if (ret)
                    break;
                else
                    Thread.Sleep(Timeout);
                Timeout *= 10;
            }
            if (!ret)
                MessageBox.Show("FFF");
            if (ret)
                ProcessingState = FFTThreadState.Ready;
            return ret;
        }

        /// <summary>
        /// Alive returns true and any state other than Ready returns false. Gates are reset so the
        /// reader runs first, one result may be published and the first draw need not wait for a
        /// frame. The processor and FFT workers start before the reader, so they are waiting when
        /// the first buffer arrives.
        /// </summary>
        public bool InitThreads()
        {
            if (ProcessingState == FFTThreadState.Alive)
                return true;
            if (ProcessingState != FFTThreadState.Ready)
                return false;
            ProcessingState = FFTThreadState.Starting;
            // No FFT thread runs here, so a resolution picked before the first start is confirmed.
            Settings.FFTResolution.ConfirmChange();
            // A new source is needed because the old one stays cancelled after KillThreads.
            cancellationTokenSource = new CancellationTokenSource();
            if (Settings.Recorder != null)
                Settings.Recorder.CANCEL = false;
            CanFFT.Reset();
            CanFFT_Out.Set();
            CanProcess.Reset();
            CanReadBuffer.Set();
            CanDisplay = false;
            DisplayLock.Set();
            Thread.Sleep(10);
            //Display
            ProcessFFTResult_T = new Thread(ProcessFFTResult);
            ProcessFFTResult_T.IsBackground = true;
            ProcessFFTResult_T.Start(cancellationTokenSource.Token);
            //FFT Threads
            int tCount = Settings.ThreadCount;
            FFTThreads.Clear();
            for (int i = 0; i < tCount; i++)
            {
                Thread NewThread = new Thread(DoFFT);
                // FFT workers run below normal priority; the reader and processor keep the
                // default.
                NewThread.Priority = ThreadPriority.BelowNormal;
                NewThread.Name = "FFT" + i.ToString();
                FFTThreads.Add(NewThread);
                NewThread.IsBackground = true;
                NewThread.Start(new FFTThreadParams() { CancelToken = cancellationTokenSource.Token, ThreadNo = i });
                Thread.Sleep(10);
            }
            //Read Thread
            BufferRead_T = new Thread(ReadBuffer);
            BufferRead_T.IsBackground = true;
            BufferRead_T.Start(cancellationTokenSource.Token);
            ProcessingState = FFTThreadState.Alive;
            return true;
        }
    }
}
