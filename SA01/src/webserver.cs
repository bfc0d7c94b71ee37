using System;
using WebSocketSharp.Server;
using WebSocketSharp;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Windows.Controls;

namespace SA01
{
    /// <summary>
    /// Category only. Deserializing into this skips Data, whatever its type.
    /// </summary>
    public class WebMessage
    {
        public string Category { get; set; }
    }
    public class WebMessage<T> 
    {
        public string Category { get; set; }
        public T Data { get; set; }
    }

    public class WebServer
    {
        private static WebSocketSharp.Server.WebSocketServer srvs;
        /// <summary>
        /// The WebServer made last: the one listening server's sessions hand their messages to it.
        /// </summary>
        private static WebServer newest;
        private ConcurrentQueue<string> sendQueue = new ConcurrentQueue<string>();
        private ConcurrentQueue<string> receiveQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Reassigned by every new session, so it always sends to the most recent client only. It
        /// is null until someone connects; a new WebServer takes over the one already connected.
        /// </summary>
        public Func<string, bool> SendData;

        public event OnReceiveEventHandler OnReceive;
        public delegate void OnReceiveEventHandler(string Data);
        /// <summary>
        /// Leaves the message queued. Returns null when the queue is empty.
        /// </summary>
        public T Peek<T>() where T : class
        {
            if (receiveQueue.TryPeek(out string result))
            {
                return JsonConvert.DeserializeObject<T>(result);
            }
            return default;
        }
        public bool ReceiveData(string Data)
        {
            receiveQueue.Enqueue(Data);
            return true;
        }
        /// <summary>
        /// Removes the oldest message. Call only when one is queued.
        /// </summary>
        public T Receive<T>()
        {
            receiveQueue.TryDequeue(out string result);
            return JsonConvert.DeserializeObject<T>(result);
        }
        /// <summary>
        /// Does nothing until a client has connected.
        /// </summary>
        public void Send(object msg) =>  SendData?.Invoke(JsonConvert.SerializeObject(msg));
        public void Send(string msg) => SendData?.Invoke(msg);
        public WebServer()
        {
            SendData = newest?.SendData;
            newest = this;
            try
            {
                if (srvs != null)
                {
                    return;
                }
                // Listens on port 80 at path /FFT, once for all instances. If binding or starting
                // throws, no server runs: the failure is shown and the next WebServer tries again.
                srvs = new WebSocketSharp.Server.WebSocketServer(80);
                srvs.AddWebSocketService<WSIO>("/FFT", () =>
                {
                    WSIO io = new WSIO() { ReceiveData = Data => newest.ReceiveData(Data) };
                    newest.SendData = io.SendData;
                    return io;
                });
                srvs.Start();
            }
            catch (Exception ex)
            {
                srvs = null;
                ShowFailure(ex);
            }
        }
        /// <summary>
        /// Apart from the constructor, so WPF is loaded only when there is a failure to show.
        /// </summary>
        static void ShowFailure(Exception ex) => System.Windows.MessageBox.Show("Web chart: " + ex.Message);
        public class WSIO : WebSocketBehavior
        {
            public Func<string, bool> ReceiveData;

            protected override void OnMessage(MessageEventArgs e)
            {
                base.OnMessage(e);
                // Incoming text is queued in arrival order.
                ReceiveData?.Invoke(e.Data);
            }

            public bool SendData(string Data)
            {
                // A closed or closing socket returns false instead of sending.
                if (State != WebSocketState.Open)
                    return false;

                Send(Data);
                return true;
            }
        }
    }
}
