/*
 * Holds the settings Logger reads: minimum level, the size limit for rotation, the retention
 * count, console and debugger echo, queued writing, flush interval, target folder and file name
 * prefix. Each property is a plain read-write wrapper over a private field, and the field's
 * initializer supplies the default. A new instance is therefore usable as it is, and
 * Logger.Initialize builds one when passed null. Logger keeps the instance it receives and reads
 * most of these properties on every call, so later changes to level, output flags, size limit or
 * flush interval affect later writes. The folder is read only during initialization.
 */
using System.Collections.Concurrent;
using App.Resources;
using static Addin.BrickPlacement.Logger2;

namespace ViewTemplateDefaults
{
    public class LoggerConfiguration
    {
        public LogLevel2 MinimumLevel
        {
            get
            {
                return this.minimumLevel;
            }
            set
            {
                this.minimumLevel = value;
            }
        }

        /// <summary>
        /// Rotation threshold in megabytes. Logger multiplies it by 1,048,576, so the default 10
        /// means a file is rotated once its tracked size reaches 10,485,760 bytes.
        /// </summary>
        public int MaxFileSizeMB
        {
            get
            {
                return this.maxFileSizeMB;
            }
            set
            {
                this.maxFileSizeMB = value;
            }
        }

        /// <summary>
        /// Number of prefix-matching files kept by the cleanup that runs at initialization. With
        /// the default 7 and 10 matching files, the three that sort first by name are deleted.
        /// </summary>
        public int MaxRetainedFiles
        {
            get
            {
                return this.maxRetainedFiles;
            }
            set
            {
                this.maxRetainedFiles = value;
            }
        }

        /// <summary>
        /// Console and debugger echo apply only to entries written synchronously. The queue worker
        /// writes to file alone.
        /// </summary>
        public bool EnableConsoleOutput
        {
            get
            {
                return this.enableConsoleOutput;
            }
            set
            {
                this.enableConsoleOutput = value;
            }
        }

        public bool EnableDebugOutput
        {
            get
            {
                return this.enableDebugOutput;
            }
            set
            {
                this.enableDebugOutput = value;
            }
        }

        public bool EnableAsyncLogging
        {
            get
            {
                return this.enableAsyncLogging;
            }
            set
            {
                this.enableAsyncLogging = value;
            }
        }

        /// <summary>
        /// Milliseconds between buffered flushes on the queue path. The gap is checked only when a
        /// new entry arrives; the text is also written once no further entry is waiting, at an
        /// Error-or-above entry, at 8192 buffered characters and at shutdown.
        /// </summary>
        public int FlushIntervalMs
        {
            get
            {
                return this.flushIntervalMs;
            }
            set
            {
                this.flushIntervalMs = value;
            }
        }

        /// <summary>
        /// When this is null or empty, Logger builds a folder under the user's ApplicationData path
        /// instead. Otherwise the path is used as given and is created if missing.
        /// </summary>
        public string LogDirectory
        {
            get
            {
                return this.logDirectory;
            }
            set
            {
                this.logDirectory = value;
            }
        }

        public string FileNamePrefix
        {
            get
            {
                return this.fileNamePrefix;
            }
            set
            {
                this.fileNamePrefix = value;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private LogLevel2 minimumLevel = LogLevel2.Info;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private int maxFileSizeMB = 10;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private int maxRetainedFiles = 7;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool enableConsoleOutput = true;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool enableDebugOutput = true;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool enableAsyncLogging = true;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private int flushIntervalMs = 1000;
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private string logDirectory = StringTable.DecodedString195();
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private string fileNamePrefix = StringTable.GetCachedString839();

    }

}
