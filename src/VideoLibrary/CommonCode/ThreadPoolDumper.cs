/*
 * Reports thread-pool capacity and queueing delay through a TraceFilter at Verbose level, so
 * nothing is written unless that filter's switch is set to Verbose. DumpThreadPoolStatus reads the
 * minimum, maximum and available counts for both I/O and worker threads into one two-line message.
 * TestThreadPool queues a work item whose state records when it was submitted. The callback then
 * traces how long the item waited before a pool thread ran it.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace Torrimex.LoggingUtils
{
    public class ThreadPoolDumper
    {
        public static void DumpThreadPoolStatus(TraceFilter traceFilter)
        {
            int minWorkerThreads;
            int minIOThreads;           
            ThreadPool.GetMinThreads(out minWorkerThreads, out minIOThreads);

            int maxWorkerThreads;
            int maxIOThreads;
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxIOThreads);

            int availableWorkerThreads;
            int availableIOThreads;
            ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableIOThreads);

            string message = string.Format("ThreadPool I/O Threads, Min:{0} Max:{1} Available:{2}\r\n" +
                "ThreadPool worker Threads, Min:{3} Max:{4} Available:{5}\r\n", minIOThreads, maxIOThreads,
                availableIOThreads, minWorkerThreads, maxWorkerThreads, availableWorkerThreads);
            traceFilter.WriteLine(TraceLevel.Verbose, message);
        }

        public static void TestThreadPool(TraceFilter traceFilter)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolTestCallback), new ThreadPoolCallbackState(traceFilter));
        }

        private static void ThreadPoolTestCallback(object state)
        {
            // The clock is read first, so the difference measures the wait before the callback
            // started, not the callback's own work.
            DateTime now = DateTime.Now;
            ThreadPoolCallbackState cbs = (ThreadPoolCallbackState)state;

            TimeSpan diff = now - cbs.SubmitTime;

            string message = string.Format("Submit Time: {0}, Current Time: {1}, Difference: {2}", cbs.SubmitTime, now, diff);

            cbs.TraceFilter.WriteLine(TraceLevel.Verbose, message);
        }

        public class ThreadPoolCallbackState
        {
            public ThreadPoolCallbackState(TraceFilter traceFilter)
            {
                this.TraceFilter = traceFilter;
                // Set when the state is built as the argument of QueueUserWorkItem, which happens
                // just before the item is queued.
                SubmitTime = DateTime.Now;
            }

            public readonly DateTime SubmitTime;
            public readonly TraceFilter TraceFilter;
        }
    }
}
