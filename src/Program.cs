/*
 * Starts AutoGetData, then blocks the main thread on one event. Ctrl+C sets that event, and so
 * does a background thread whose ReadLine returns. After that it calls AutoGetData.Stop.
 */
using System;
using System.Threading;

namespace DataService
{
    class Program
    {
        /// <summary>
        /// 启动采集服务，控制台输入结束（回车、输入结束或 Ctrl+C）时停止
        /// </summary>
        static void Main(string[] args)
        {
            AutoGetData.Start();

            ManualResetEvent ended = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling keeps the process from being killed, so control returns to WaitOne
                // and Stop still runs.
                e.Cancel = true;
                ended.Set();
            };
            new Thread(delegate()
            {
                Console.ReadLine();
                ended.Set();
            }) { IsBackground = true }.Start();
            ended.WaitOne();

            AutoGetData.Stop();
        }
    }
}
