using milaNo.FFT;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Threading;

namespace SA01
{
    public partial class WSTest : Window
    {
        public class ChartMessage<T>
        {
            public string Category;
            public T Data;

            public ChartMessage(string category, T data)
            {
                Category = category;
                Data = data;
            }
        }

        WebServer ws;
        /// <summary>
        /// Sends 10000 frames roughly every 20 ms, about 200 s in all.
        /// </summary>
        void Btn_Click(object sender, RoutedEventArgs e)
        {
            ws = new WebServer();
            var p = new System.Threading.Thread(() => {
                for (int i = 0; i < 10000; i++)
                {
                    // Repeat only sets the count of 1000. Each value is 100 + 100 × [0, 1)
                    // truncated, so 100 to 199.
                    // R is shared by the threads of every click, so one at a time draws from it.
                    int[] data;
                    lock (R)
                        data = Enumerable.Repeat(1, 1000).Select(a => (int)(100 + 100 * R.NextDouble())).ToArray();
                    ws.Send(
                        new { Category = "ChartData", Data = data }
                        );
                    System.Threading.Thread.Sleep(20);
                }
            });
            // A background thread does not keep the process alive after the windows close.
            p.IsBackground = true;
            p.Start();

        }

        private Random R = new Random();
        public WSTest()
        {
            InitializeComponent();
           
        }
    }
}
