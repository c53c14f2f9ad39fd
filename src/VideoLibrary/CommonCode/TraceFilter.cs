using System;
using System.Diagnostics;
using System.Globalization;

namespace Torrimex.LoggingUtils
{
    /// <summary>Allows tracing with filtering based on levels.
    /// </summary>
    public class TraceFilter
    {
        // Format used for the .NET trace : A line consisting of all "=", followed by the name of the switch,
        // the time with milliseconds, and the message
        private const string DefaultFormatString = "========================================================================\r\n{0} {1}.{2}\r\n{3}\r\n";
        private string _FormatString;
        private int _SourceWidth;

        #region Public Instance Fields
        /// <summary>Level of tracing that we're doing.
        /// </summary>
        public readonly TraceSwitch TraceSwitch;
        #endregion

        #region Constructors
        /// <summary>Creates a new instance of a trace filter.
        /// </summary>
        public TraceFilter(string switchName, string description)
            : this(switchName, description, DefaultFormatString, 16) { }
        /// <summary>Creates a new instance of a trace filter.
        /// </summary>
        /// <param name="switchName">The name of the new trace switch.  The recommended practice is to use
        /// AssemblyName.ClassName.</param>
        public TraceFilter(string switchName, string description, string formatString)
            : this(switchName, description, formatString, 16) { }
        /// <summary>
        /// Unlike DebugFilter, this is not compiled out, but Trace.WriteLine writes only in builds
        /// with TRACE defined. The format receives the name as {0}, the invariant timestamp as {1},
        /// milliseconds as {2} and the message as {3}.
        /// </summary>
        public TraceFilter(string switchName, string description, string formatString, int sourceWidth)
        {
            TraceSwitch = new TraceSwitch(switchName, description);
            _FormatString = formatString;
            _SourceWidth = sourceWidth;
        }
        #endregion

        #region Public Instance Methods
        public void WriteLine(string message)
        {
            // The format and Trace.WriteLine each end the line, so trailing breaks in the message
            // would add blank lines.
            while (message.EndsWith("\r\n"))
                message = message.Substring(0, message.Length - 2);

            DateTime now = DateTime.Now;
            // Milliseconds are padded to three digits, so 7 ms prints as .007 after the seconds.
            // Names longer than _SourceWidth are not cut.
            string traceLine = string.Format(_FormatString, TraceSwitch.DisplayName.PadRight(_SourceWidth),
                now.ToString("G", DateTimeFormatInfo.InvariantInfo), now.Millisecond.ToString("000"), message);
            Trace.WriteLine(traceLine);
        }
        public void WriteLine(TraceLevel level, string message)
        {
            // Passing TraceLevel.Off always writes, since every switch level is at least Off.
            if (TraceSwitch.Level >= level) WriteLine(message);
        }
        public void WriteLineIf(bool condition, TraceLevel level, string message)
        {
            if (TraceSwitch.Level >= level && condition) WriteLine(message);
        }
        #endregion
    }
}
