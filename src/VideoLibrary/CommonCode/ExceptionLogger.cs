using System;
using System.Diagnostics;
using System.Reflection;

namespace Torrimex.LoggingUtils
{
    /// <summary>This class has static methods for logging exceptions.</summary>
    public class ExceptionLogger
    {
        #region Public Methods

        /// <summary>This method logs a caught exception.  It's intended to be called as the first line in a module's main
        /// catch block.</summary>
        /// <remarks>This method was designed to be rubust.  It will always swallow its exceptions (if anything), so it's
        /// always safe to use.</remarks>
        /// <param name="traceFilter">The trace filter to use for logging.</param>
        /// <param name="moduleName">The name of the module that caught the exception.</param>
        /// <param name="catchingMethod">A reference to the method that caught the exception.  This can be obtained by 
        /// MethodInfo.GetCurrentMethod.</param>
        /// <param name="e">The exception that was caught.</param>
        public static void HandleException(TraceFilter traceFilter, string moduleName, MethodBase catchingMethod, Exception e)
        {
            try
            {
                string template = "Exception: {0}\r\nModule: {1}\r\nCatching Method: {2}\r\nThrowing Method: {3}\r\n";
                // e.TargetSite is null for an exception that was never thrown. That, or a null
                // argument, raises an exception here that the catch below swallows, so nothing is
                // logged.
                string message = string.Format(template, e.Message, moduleName, catchingMethod.Name, e.TargetSite.Name);

                // Written only when the filter's switch is at Error or above.
                traceFilter.WriteLine(TraceLevel.Error, message);
            }
            catch (Exception)
            {
                // At this level, we really don't want to propagate an exception.
                // Tracing fails, no big deal.
            }
        }

        #endregion
    }
}
