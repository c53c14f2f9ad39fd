using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Torrimex.LoggingUtils.Example
{
    /// <summary>Uses the library as a program does: the listeners and the switch come from App.config.
    /// </summary>
    public class Program
    {
        /// <summary>Traces a hex dump, the thread pool, an exception and a debug line.
        /// </summary>
        public static void Main()
        {
            TraceConfiguration.Register();
            TraceFilter traceFilter = new TraceFilter("LoggingExample", "Logging example");

            traceFilter.WriteLine(TraceLevel.Info, HexDumper.GetHex(Encoding.ASCII.GetBytes("Hello, rolling log!\r\n")));

            ThreadPoolDumper.DumpThreadPoolStatus(traceFilter);
            // The count is read before TestThreadPool, so any work item that completes after this
            // point ends the wait below.
            long completedWorkItems = ThreadPool.CompletedWorkItemCount;
            ThreadPoolDumper.TestThreadPool(traceFilter);
            // Waits at most 5000 ms for a work item to complete, so its trace is written before
            // Main returns; after the timeout Main goes on anyway.
            SpinWait.SpinUntil(() => ThreadPool.CompletedWorkItemCount > completedWorkItems, 5000);

            try
            {
                throw new InvalidOperationException("Something went wrong");
            }
            catch (Exception e)
            {
                ExceptionLogger.HandleException(traceFilter, "LoggingExample", MethodBase.GetCurrentMethod(), e);
            }

            new DebugFilter("LoggingExample", "Logging example").WriteLine("This line is written in a Debug build only.");
        }
    }
}
