using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Torrimex.LoggingUtils
{
    /// <summary>
    /// Logs tracing information to rolling files.
    /// </summary>
    [System.Reflection.Obfuscation(Feature = "renaming")]
    public sealed class RollingFileTraceListener : TraceListener
    {
        /// <summary>
        /// Writer for the trace text file.
        /// </summary>
        private StreamWriter _Writer;

        /// <summary>
        /// Maximum file size before the file is rolled over.  Configurable in App.Config.
        /// </summary>
        private long _MaxFileSize;

        /// <summary>
        /// Maximum number of files to create.  The old ones are deleted.  Configurable in App.Config.
        /// </summary>
        private long _MaxFiles;

        /// <summary>
        /// Base file name to use for logs.  Configurable in App.Config.
        /// </summary>
        private string _BaseFileName;

        /// <summary>
        /// Directory in which to create the log files.  Configurable in App.Config.  Default is the application directory.
        /// </summary>
        private string _Directory;

        /// <summary>
        /// Full file path of the target log file without the instance identifier.
        /// </summary>
        private string _BasePath;

        /// <summary>
        /// Constructs a new rolling file trace listener object.  The configuration is read from the application
        /// settings: the file name prefix, the max file size, the max number of files, and optionally a share name
        /// and a directory.  Without a share name or directory, the executing assembly's directory is used.
        /// </summary>
        public RollingFileTraceListener()
            : base("FileRollerTraceListener")
        {
            NameValueCollection appSettings = ConfigurationManager.AppSettings;		

            // Read configuration from config file
            _BaseFileName = appSettings["RollingFileTraceListener.FileNamePrefix"];
            // long.Parse throws if either setting is missing or not a number, so the listener
            // cannot be constructed without them.
            _MaxFileSize = long.Parse(appSettings["RollingFileTraceListener.MaxFileSize"]);
            _MaxFiles = long.Parse(appSettings["RollingFileTraceListener.MaxFiles"]);

            // Work out the output director based on the configuration
            string shareName = appSettings["RollingFileTraceListener.ShareName"];
            string directory = appSettings["RollingFileTraceListener.Directory"];
            // A share name takes precedence, and Directory is then only a subfolder of the share's
            // local path.
            if (shareName != null && shareName != "")
            {
                // Working with a shared directory
                _Directory = NetworkShareMapper.GetLocalDirectory(shareName);
                if (directory != null && directory != "")
                {
                    // Path.Combine discards the first path when the second is rooted, so an
                    // absolute Directory would silently replace the share path.
                    if (Path.IsPathRooted(directory)) throw new ApplicationException("RollingFileTraceListener.Directory cannot specify an absolute path when RollingFileTraceListener.ShareName is defined");
                    _Directory = Path.Combine(_Directory, directory);
                }
            }
            else
            {
                // Working with local directory
                string executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (directory != null && directory != "")
                {
                    if (!Path.IsPathRooted(directory)) _Directory = Path.Combine(executingDirectory, directory);
                    else _Directory = directory;
                }
                else _Directory = executingDirectory;
            }

            _BasePath = Path.Combine(_Directory, _BaseFileName);

            // Create the log file to write to
            string fileName = GenerateFileName(_BasePath);
            // Creates any missing directories first, because StreamWriter needs the directory to
            // exist.
            CreateFile(fileName);

            // Start the trace writer
            _Writer = new StreamWriter(fileName);

            // Delete the excess files in the directory
            RemoveExcessFiles();
        }

        /// <summary>
        /// Writes the specified string value to the log file.
        /// </summary>
        /// <param name="value"></param>
        public override void Write(string value)
        {
            CheckRollover();
            _Writer.Write(value);
        }

        /// <summary>
        /// Writes the specified string value the the log file, followed a newline.
        /// </summary>
        /// <param name="value"></param>
        public override void WriteLine(string value)
        {
            CheckRollover();
            _Writer.WriteLine(value);
        }
		/// <summary>
		/// Write data to disk
		/// </summary>
		public override void Flush()
		{
			base.Flush();
			_Writer.Flush();
		}
        #region Private Methods

        /// <summary>
        /// Checks if the output file needs to rollover to the next log file.
        /// If this method decides to roll over, it creates a new file for the
        /// new log output, sets up, and ready'ish.
        /// </summary>
        private void CheckRollover()
        {
            // Checked before each write, so the entry that crosses the limit still goes into the
            // old file. Length counts only bytes already flushed from the writer's buffer.
            if (_Writer.BaseStream.Length > _MaxFileSize)
            {
                _Writer.Close();

                // Create the new log file
                string fileName = GenerateFileName(_BasePath);
                CreateFile(fileName);

                // Start the trace writer using the new file
                _Writer = new StreamWriter(fileName);

                // Delete the excess files in the directory
                RemoveExcessFiles();
            }
        }

        /// <summary>
        /// Generates a blank file and the files neccessary directories.
        /// </summary>
        /// <param name="fileName">The full file name.</param>
        private void CreateFile(string fileName)
        {
            // Get the file and directory info
            FileInfo fileInfo;
            DirectoryInfo directoryInfo;
            fileInfo = new FileInfo(fileName);
            directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);

            // Create the directory
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }

            // Create the file
            if (!fileInfo.Exists)
            {
                // CreateText followed by Close leaves an empty file; the StreamWriter opened
                // afterwards writes over it.
                fileInfo.CreateText().Close();
            }
        }

        /// <summary>
        /// Generates the complete file name for the rolling file based on
        /// the base file name with a postfix of the timestamp.
        /// </summary>
        /// <param name="baseFileName">The base file name.</param>
        /// <returns>A complete file name for the rolling file.</returns>
        private string GenerateFileName(string baseFileName)
        {
            // The postfix is in the following format: yyyy-MM-dd_HHmmss_fffffff
            // We would have used yyyy-MM-dd_HH:mm:ss.fffffff, but Windows doesn't allow colon in file names.

            return string.Format("{0}_{1}.txt", baseFileName, DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fffffff"));
        }

        /// <summary>
        /// Removes the excess number of files in the configured directory.
        /// </summary>
        private void RemoveExcessFiles()
        {
            // Looks for: my_file.txt_2003-06-15_023530_2200001.txt
            string filePattern = _BaseFileName + "_" + "????-??-??_??????_???????.txt";
            // The pattern matches this listener's prefix followed by a timestamp postfix, so other
            // files in the directory are not counted.
            string[] files = Directory.GetFiles(_Directory, filePattern);
            // Runs after the new file is created, so that file is included in the count. For
            // example, MaxFiles 5 with 7 matching files deletes the 2 oldest.
            long numExcessFiles = files.Length - _MaxFiles;

            if (numExcessFiles <= 0) return;

            //Directory.GetFiles doesn't sort alphabetically, so.
            Array.Sort(files);
            // Delete the files
            for (int i = 0; i < numExcessFiles; i++)
            {
                // The fixed-width timestamp makes sorted order chronological, so the first entries
                // are the oldest.
                string fileName = files[i];
                try
                {
                    // GetFiles returns full paths, and Path.Combine returns a rooted second
                    // argument unchanged. A file that cannot be deleted stays until a later pass
                    // removes it.
                    File.Delete(Path.Combine(_Directory, fileName));
                }
                catch
                {
                    // Swallow it for now because the file may still be locked.
                }
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Cleans up resources when disposing this trace listener.
        /// </summary>
        /// <param name="disposing">Set to true if disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // Closing flushes buffered text. The field is cleared so that a second Dispose does
            // nothing.
            if (disposing)
            {
                if (_Writer != null)
                {
                    _Writer.Close();
                    _Writer = null;
                }
            }
        }

        #endregion
    }
}
