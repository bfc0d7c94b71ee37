using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using milaNo.FFT;
using milaNo.SoundIO;
using SA01.FFTAnalyzer;
using WebSocketSharp;
using Xunit;

namespace SA01.Tests
{
    public class SA01Tests
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at build time, so App.xaml is found
        /// relative to the source tree rather than the output folder.
        /// </summary>
        static string ThisFile([CallerFilePath] string path = "") => path;

        [Fact]
        public void StartupUriNamesAPageCompiledIntoSA01()
        {
            // StartupUri is read as written in App.xaml.
            string appXaml = Path.Combine(Path.GetDirectoryName(ThisFile()), "../../SA01/src/App.xaml");
            string page = XDocument.Load(appXaml).Root.Attribute("StartupUri").Value;
            using (var reader = new ResourceReader(typeof(WebServer).Assembly.GetManifestResourceStream("SA01.g.resources")))
            {
                var entries = reader.Cast<DictionaryEntry>().Select(a => (string)a.Key);
                // WPF stores compiled pages in "SA01.g.resources" under lower-cased .baml keys. So
                // "Page.xaml" must appear as "page.baml", with any folder part kept.
                Assert.Contains(Path.ChangeExtension(page, ".baml").ToLowerInvariant(), entries);
            }
        }

        [Fact]
        public void AnalyzerModelForwardsSettingChanges()
        {
            var model = new FFTAnalyzerModel();
            var notices = new List<string>();
            model.PropertyChanged += (s, e) => notices.Add(e.PropertyName);

            // The change must raise "FFTResolution" on the model. SafeValue must stay K064, so
            // this list does not confirm new values on its own.
            model.FFTResolution.Value = FFT.FFTResolution.K016;
            Assert.Contains("FFTResolution", notices);
            Assert.Equal(FFT.FFTResolution.K064, model.FFTResolution.SafeValue);

            // The expected info text has a tab between "Bins:" and 10.
            model.AVG_Bins.Value = AverageDepth.D010;
            Assert.Contains("AVG_Info", notices);
            Assert.Contains("Bins:\t10", model.AVG_Info);

            // Choosing the "Dummy" driver must raise "Device_Info" and replace the recorder with
            // SoundRecorderDUMMY.
            model.RecorderFactory.Driver.Value = model.RecorderFactory.Driver.Items.Single(a => a.Name == "Dummy");
            Assert.Contains("Device_Info", notices);
            Assert.IsType<SoundRecorderDUMMY>(model.RecorderFactory.Recorder);
            Assert.StartsWith("Dummy", model.Device_Info);
        }

        static bool Wait(Func<bool> done)
        {
            // It polls up to 200 times, 25 ms apart, for about 5 seconds. The final check lets a
            // success that arrives late still pass.
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(25);
            return done();
        }

        /// <summary>
        /// The client's message reaches server, and server's Send reaches the client.
        /// </summary>
        static void AssertJoined(WebServer server, WebSocket client, ConcurrentQueue<string> received)
        {
            client.Send("{\"Category\":\"Resize\"}");
            // The client's message must reach the server's queue. Peek leaves it there.
            Assert.True(Wait(() => server.Peek<WebMessage>() != null));
            // The count is taken before Send, so only a message that arrives afterwards satisfies
            // the wait.
            int count = received.Count;
            server.Send(new { Category = "ChartAxis" });
            Assert.True(Wait(() => received.Count > count));
            Assert.Contains("ChartAxis", received.Last());
        }

        [Fact]
        public void EveryNewWebServerTakesOverTheListeningServerAndItsClient()
        {
            // The first server is created and dropped at once. Each later server must still be
            // reachable on the same address.
            new WebServer();
            var restarted = new WebServer();
            var received = new ConcurrentQueue<string>();
            using (var client = new WebSocket("ws://127.0.0.1:80/FFT"))
            {
                client.OnMessage += (s, e) => received.Enqueue(e.Data);
                client.Connect();
                AssertJoined(restarted, client, received);
                // A third server must reach the client that is already connected, with no
                // reconnect.
                AssertJoined(new WebServer(), client, received);
            }
        }

        [Fact]
        public void WebServerQueuesClientMessagesAndSendsToTheClient()
        {
            var server = new WebServer();
            // Sending with no client connected must not throw, and must not add to the server's
            // own incoming queue.
            server.Send(new { Category = "ChartData" });
            Assert.Null(server.Peek<WebMessage>());

            var received = new ConcurrentQueue<string>();
            using (var client = new WebSocket("ws://127.0.0.1:80/FFT"))
            {
                client.OnMessage += (s, e) => received.Enqueue(e.Data);
                client.Connect();
                client.Send("{\"Category\":\"Resize\",\"Data\":{\"Width\":640,\"Height\":480}}");
                Assert.True(Wait(() => server.Peek<WebMessage>() != null));

                // Peek is called twice and must return the same message both times, since it does
                // not remove it.
                Assert.Equal("Resize", server.Peek<WebMessage>().Category);
                Assert.Equal("Resize", server.Peek<WebMessage>().Category);
                // Receive takes the message off the queue and reads its Data into the given type,
                // so Width comes back as 640.
                var message = server.Receive<WebMessage<Dictionary<string, int>>>();
                Assert.Equal(640, message.Data["Width"]);
                Assert.Null(server.Peek<WebMessage>());

                server.Send(new { Category = "ChartAxis" });
                Assert.True(Wait(() => received.Count > 0));
                // Single requires exactly one message, so the ChartData sent before the client
                // joined must not be delivered later.
                Assert.Contains("ChartAxis", received.Single());
            }
        }
    }
}
