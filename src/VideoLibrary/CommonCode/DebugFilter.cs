using System;
using System.Diagnostics;
using System.Globalization;

namespace Torrimex.LoggingUtils
{
    /// <summary>Allows tracing with filtering based on levels.  Includes a method that conditionally
    /// writes to the output only when a TraceSwitch is in DEBUG mode.
    /// </summary>
    public class DebugFilter
    {
        // Format used for the .NET trace : A line consisting of all "=", followed by the name of the switch,
        // the time, and the message
        private const string DefaultFormatString = "========================================================================\r\n{0} {1}\r\n{2}\r\n";
        private string _FormatString;
        private int _SourceWidth;

        #region Public Instance Fields
        /// <summary>Level of tracing that we're doing.
        /// </summary>
        public readonly TraceSwitch TraceSwitch;
        #endregion

        #region Constructors
        /// <summary>Creates a new instance of a debug filter.
        /// </summary>
        public DebugFilter(string switchName, string description)
            : this(switchName, description, DefaultFormatString, 16) { }
        /// <summary>Creates a new instance of a debug filter.
        /// </summary>
        /// <param name="switchName">The name of the new trace switch.  The recommended practice is to use
        /// AssemblyName.ClassName.MethodName.</param>
        public DebugFilter(string switchName, string description, string formatString)
            : this(switchName, description, formatString, 16) { }
        /// <summary>
        /// The format string receives the padded switch name as {0}, the invariant-culture
        /// timestamp as {1} and the message as {2}. A placeholder above {2} makes every WriteLine
        /// throw a FormatException.
        /// </summary>
        public DebugFilter(string switchName, string description, string formatString, int sourceWidth)
        {
            TraceSwitch = new TraceSwitch(switchName, description);
            _FormatString = formatString;
            _SourceWidth = sourceWidth;
        }
        #endregion

        #region Public Instance Methods
        /// <summary>Writes a line to the output if the DEBUG symbol is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void WriteLine(string message)
        {
            // Trailing line breaks are removed because the format supplies its own and
            // Debug.WriteLine adds another, so the entry would otherwise end in blank lines.
            while (message.EndsWith("\r\n"))
                message = message.Substring(0, message.Length - 2);

            string traceLine = string.Format(_FormatString, TraceSwitch.DisplayName.PadRight(_SourceWidth),
                DateTime.Now.ToString("G", DateTimeFormatInfo.InvariantInfo), message);
            Debug.WriteLine(traceLine);
        }
        /// <summary>
        /// Calls to these methods are removed from callers compiled without DEBUG. Passing
        /// TraceLevel.Off always writes, since every switch level is at least Off.
        /// </summary>
        [Conditional("DEBUG")]
        public void WriteLine(TraceLevel level, string message)
        {
            if (TraceSwitch.Level >= level) WriteLine(message);
        }
        [Conditional("DEBUG")]
        public void WriteLineIf(bool condition, TraceLevel level, string message)
        {
            if (TraceSwitch.Level >= level && condition) WriteLine(message);
        }
        #endregion
    }
}
