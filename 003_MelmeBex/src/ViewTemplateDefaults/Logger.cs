/*
 * Writes levelled, timestamped text entries to per-day log files through one static entry point.
 * The first log call, or an explicit Initialize, picks the configuration, creates the folder,
 * chooses the current file and prunes old files. When async logging is on, it also starts a
 * background task that drains a bounded queue into a buffer. Every public level method funnels
 * into Log, which filters the entry and then either queues it or writes it at once. Both paths
 * append under _lock, where size tracking triggers rotation to an indexed file name. Shutdown
 * stops the background task, and the next Log call then initializes again.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Diagnostics2;
using static Addin.BrickPlacement.Logger2;

namespace ViewTemplateDefaults
{
    public static partial class Logger
    {
        #region 配置和初始化

        /// <summary>
        /// Guards initialization and every file append, so the queue worker and synchronous callers
        /// never write the file or change _logFilePath and _currentFileSize at the same time.
        /// </summary>
        private static readonly object _lock = new object();
        private static LoggerConfiguration _config = null;
        private static string _logFilePath = null;
        private static string _logDirectory = null;
        private static bool _isInitialized = false;
        /// <summary>
        /// Bytes this process counts in the current file. It is seeded from the file's length at
        /// startup, set to the new file's existing length (0 if absent) on rotation and compared
        /// against MaxFileSizeMB before each append.
        /// </summary>
        private static long _currentFileSize = 0;
        /// <summary>
        /// Grows by one on every rotation and is never reset, so rotated file indexes keep
        /// increasing for the life of the process.
        /// </summary>
        private static int _fileRotationIndex = 0;

        // 异步日志队列
        private static BlockingCollection<LogEntry2>? _logQueue = null;
        private static Task? _loggingTask = null;
        private static CancellationTokenSource? _cancellationTokenSource = null;

        private const long BYTES_PER_MB = 1024 * 1024;
        private const string DATE_FORMAT = "yyyy-MM-dd";
        private const string TIME_FORMAT = "HH:mm:ss.fff";
        private const string LOG_EXTENSION = ".log";

        #endregion

        #region 核心公共方法

        /// <summary>
        /// 初始化日志管理器
        /// </summary>
        /// <param name="config">日志配置，为null时使用默认配置</param>
        public static void Initialize(LoggerConfiguration? config = null)
        {
            // The unlocked check lets repeated calls return cheaply. The second check inside the
            // lock stops two threads that both passed the first from initializing twice.
            if (_isInitialized) return;

            lock (_lock)
            {
                if (_isInitialized) return;

                try
                {
                    _config = config ?? new LoggerConfiguration();
                    // The folder must exist before the file path is built, and cleanup scans that
                    // folder, so these three calls must stay in this order.
                    InitializeLogDirectory();
                    InitializeLogFile();
                    CleanupOldLogFiles();

                    if (_config.EnableAsyncLogging)
                    {
                        InitializeAsyncLogging();
                    }

                    // Set before the Info call below because Log calls Initialize whenever this
                    // flag is false. Logging first would re-enter Initialize without end, since
                    // the lock is reentrant and would not block the inner call.
                    _isInitialized = true;

                    // 记录初始化信息
                    Info(StringTable.GetString4836());
                }
                catch (Exception ex)
                {
                    // Failures go to ErrorLogger rather than being thrown. The flag stays false,
                    // so the next Log call tries initialization again.
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4837(), string.Concat(StringTable.GetString4838(), ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// 关闭日志管理器并清理资源
        /// </summary>
        public static void Shutdown()
        {
            if (!_isInitialized) return;

            try
            {
                // CompleteAdding comes before Cancel so the worker drains the queued entries and
                // flushes what it buffered. The wait is capped at five seconds so a slow write
                // cannot hang shutdown, and the token is cancelled after it.
                if (_config.EnableAsyncLogging)
                {
                    _logQueue?.CompleteAdding();
                    _loggingTask?.Wait(TimeSpan.FromSeconds(5));
                    _cancellationTokenSource?.Cancel();
                    _logQueue?.Dispose();
                    _cancellationTokenSource?.Dispose();
                }

                _isInitialized = false;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4839(), string.Concat(StringTable.GetString4840(), ex.Message), ex);
            }
        }

        #endregion

        #region 公共日志接口

        /// <summary>
        /// 调试日志
        /// </summary>
        public static void Debug(string message)
        {
            Log(LogLevel2.Debug, message);
        }

        /// <summary>
        /// 信息日志
        /// </summary>
        public static void Info(string message)
        {
            Log(LogLevel2.Info, message);
        }

        /// <summary>
        /// 警告日志
        /// </summary>
        public static void Warning(string message)
        {
            Log(LogLevel2.Warning, message);
        }

        /// <summary>
        /// 错误日志
        /// </summary>
        public static void Error(string message)
        {
            Log(LogLevel2.Error, message);
        }

        /// <summary>
        /// 错误日志（包含异常）
        /// </summary>
        public static void Error(Exception exception, string message = "")
        {
            string fullMessage = FormatExceptionLog(exception, message);
            Log(LogLevel2.Error, fullMessage);
        }

        /// <summary>
        /// 关键日志
        /// </summary>
        public static void Critical(string message)
        {
            Log(LogLevel2.Critical, message);
        }

        /// <summary>
        /// 关键错误日志（包含异常）
        /// </summary>
        public static void Critical(Exception exception, string message = "")
        {
            string fullMessage = FormatExceptionLog(exception, message);
            Log(LogLevel2.Critical, fullMessage);
        }

        #endregion

        #region 私有日志处理方法

        /// <summary>
        /// 核心日志方法
        /// </summary>
        private static void Log(LogLevel2 level, string message)
        {
            // Lazy start: a log call made without a prior Initialize uses the default settings.
            if (!_isInitialized)
                Initialize(null);

            // Filtering compares the numeric order of LogLevel2 values. With the default minimum
            // of Info, Debug entries are dropped here before any formatting.
            if (level < _config.MinimumLevel)
                return;

            // Null, empty and whitespace-only messages are ignored without any report.
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Timestamp and thread id are captured here on the caller's thread, so queued entries
            // keep the time and thread of the call rather than those of the later write.
            var entry = new LogEntry2
            {
                Timestamp = DateTime.Now,
                Level = level,
                Message = message,
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId
            };

            if (_config.EnableAsyncLogging)
            {
                // TryAdd without a timeout returns false at once when 1000 entries are waiting, so
                // the entry is discarded instead of blocking the caller. If the queue was never
                // created, the null-conditional also drops it. After Shutdown has completed adding
                // or disposed the queue, the entry is dropped as well.
                try
                {
                    _logQueue?.TryAdd(entry);
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                WriteLogEntry(entry);
            }
        }

        #endregion

        #region 初始化方法

        private static void InitializeAsyncLogging()
        {
            // The bound of 1000 entries caps memory use when the writer falls behind.
            _logQueue = new BlockingCollection<LogEntry2>(boundedCapacity: 1000);
            _cancellationTokenSource = new CancellationTokenSource();
            // Runs on a thread-pool thread until Shutdown completes adding and the queue is drained.
            _loggingTask = Task.Run(() => ProcessLogQueue(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// 异步日志处理线程
        /// </summary>
        private static void ProcessLogQueue(CancellationToken cancellationToken)
        {
            var buffer = new StringBuilder();
            DateTime lastFlush = DateTime.Now;

            try
            {
                // GetConsumingEnumerable blocks until an entry arrives. The loop ends once adding
                // is completed and the queue is empty, or throws OperationCanceledException when
                // the token is cancelled.
                foreach (var entry in _logQueue.GetConsumingEnumerable(cancellationToken))
                {
                    buffer.AppendLine(FormatLogEntry(entry));

                    // 缓冲区满或时间间隔到达时刷新
                    if (buffer.Length > 8192 || 
                        (DateTime.Now - lastFlush).TotalMilliseconds >= _config.FlushIntervalMs ||
                        entry.Level >= LogLevel2.Error ||
                        _logQueue.Count == 0)
                    {
                        // Flushes when the buffer passes 8192 characters, when FlushIntervalMs has
                        // passed since the last flush, when no further entry is waiting, or at once
                        // for Error and Critical. Entries arriving together in a burst are written
                        // in one flush.
                        FlushLogBuffer(buffer);
                        lastFlush = DateTime.Now;
                    }
                }
                FlushLogBuffer(buffer);
            }
            catch (OperationCanceledException)
            {
                // 正常关闭
                if (buffer.Length > 0)
                    FlushLogBuffer(buffer);
            }
        }

        /// <summary>
        /// 刷新日志缓冲区到文件
        /// </summary>
        private static void FlushLogBuffer(StringBuilder buffer)
        {
            if (buffer.Length == 0)
                return;

            lock (_lock)
            {
                try
                {
                    // Rotation is checked before appending, so one flush can push the file past
                    // the limit, and the next write then moves to a new file.
                    CheckAndRotateLogFile();
                    File.AppendAllText(_logFilePath, buffer.ToString());
                    // Size is tracked as the UTF-8 byte count of the added text, which matches
                    // File.AppendAllText's default encoding, instead of re-reading the file.
                    _currentFileSize += Encoding.UTF8.GetByteCount(buffer.ToString());
                    // Cleared only after a successful append. On failure the text stays in the
                    // buffer and is tried again with the next flush.
                    buffer.Clear();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetCachedString839(), StringTable.GetString4841(), ex);
                }
            }
        }

        /// <summary>
        /// 同步写入日志条目
        /// </summary>
        private static void WriteLogEntry(LogEntry2 entry)
        {
            // Holds _lock across the rotation check, the append, the size update and the echo, so
            // synchronous callers write one entry at a time. Only this path echoes to console and
            // debugger.
            lock (_lock)
            {
                try
                {
                    CheckAndRotateLogFile();
                    string logLine = FormatLogEntry(entry);
                    File.AppendAllText(_logFilePath, logLine + Environment.NewLine);
                    _currentFileSize += Encoding.UTF8.GetByteCount(logLine + Environment.NewLine);

                    // 输出到控制台和调试器
                    OutputLog(logLine);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetCachedString839(), StringTable.GetString4842(), ex);
                }
            }
        }

        /// <summary>
        /// 格式化日志条目
        /// </summary>
        private static string FormatLogEntry(LogEntry2 entry)
        {
            string levelStr = GetLevelString(entry.Level);
            // Layout and timestamp format come from StringTable. The thread id is the caller's,
            // captured in Log.
            return string.Format(StringTable.GetString4843(), entry.Timestamp.ToString(StringTable.GetString4844()), levelStr, entry.ThreadId, entry.Message);
        }

        /// <summary>
        /// 获取日志级别字符串表示
        /// </summary>
        private static string GetLevelString(LogLevel2 level)
        {
            // Values outside the five named levels fall to the default arm rather than throwing.
            return level switch
            {
                LogLevel2.Debug => StringTable.GetString4845(),
                LogLevel2.Info => StringTable.GetString4846(),
                LogLevel2.Warning => StringTable.GetString4847(),
                LogLevel2.Error => StringTable.GetStringSlot2982(),
                LogLevel2.Critical => StringTable.GetString4848(),
                _ => StringTable.GetString4849()
            };
        }

        /// <summary>
        /// 输出日志到控制台和调试器
        /// </summary>
        private static void OutputLog(string logLine)
        {
            if (_config.EnableConsoleOutput)
            {
                Console.WriteLine(logLine);
            }

            if (_config.EnableDebugOutput)
            {
                System.Diagnostics.Debug.WriteLine(logLine);
            }
        }

        /// <summary>
        /// 格式化异常日志
        /// </summary>
        private static string FormatExceptionLog(Exception exception, string additionalMessage)
        {
            var sb = new StringBuilder();

            // The context line is added only for a non-empty message, so Error(ex) with the
            // default empty string starts with the exception type.
            if (!string.IsNullOrEmpty(additionalMessage))
            {
                sb.AppendLine(StringTable.GetString4850() + additionalMessage);
            }

            sb.AppendLine(StringTable.GetString4851() + exception.GetType().Name);
            sb.AppendLine(StringTable.GetString4852() + exception.Message);

            // Only the first inner exception's message is included. Deeper exceptions and the
            // inner stack trace are left out.
            if (exception.InnerException != null)
            {
                sb.AppendLine(StringTable.GetString4853() + exception.InnerException.Message);
            }

            sb.AppendLine(StringTable.GetString4854());
            // StackTrace is null for an exception that was never thrown, in which case AppendLine
            // adds only a line break.
            sb.AppendLine(exception.StackTrace);

            return sb.ToString();
        }

        #endregion

        #region 初始化方法

        /// <summary>
        /// 初始化日志目录
        /// </summary>
        private static void InitializeLogDirectory()
        {
            // A configured folder is used as given. Otherwise a fixed sub-path is built under the
            // current user's roaming ApplicationData folder.
            if (!string.IsNullOrEmpty(_config.LogDirectory))
            {
                _logDirectory = _config.LogDirectory;
            }
            else
            {
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.ResourceString2179(),
                    StringTable.GetString670(),
                    StringTable.GetString4855(),
                    StringTable.GetString4856(),
                    StringTable.GetString4857(),
                    StringTable.GetStringSlot2977()
                );
            }

            // CreateDirectory succeeds without change when the folder already exists, so this runs
            // the same on every start.
            Directory.CreateDirectory(_logDirectory);
        }

        /// <summary>
        /// 初始化日志文件
        /// </summary>
        private static void InitializeLogFile()
        {
            // The name combines the prefix with the current date, so the first initialization on a
            // new day starts a new file. A process running past midnight keeps the name chosen
            // here until it rotates.
            string fileName = _config.FileNamePrefix + StringTable.GetString709() + DateTime.Now.ToString(StringTable.GetCachedString1036()) + StringTable.GetString4858();
            _logFilePath = Path.Combine(_logDirectory, fileName);

            // 如果文件已存在，获取其大小用于轮转计算
            if (File.Exists(_logFilePath))
            {
                var fileInfo = new FileInfo(_logFilePath);
                // Reusing an existing file's length keeps the size limit accurate across restarts
                // on the same day. At the default 10 MB, a 12 MB file found here is rotated before
                // the first write.
                _currentFileSize = fileInfo.Length;

                // 如果当前文件已达到大小限制，立即轮转
                if (_currentFileSize >= _config.MaxFileSizeMB * BYTES_PER_MB)
                {
                    RotateLogFile();
                }
            }
            else
            {
                _currentFileSize = 0;
            }
        }

        #endregion

        #region 文件轮转和清理

        /// <summary>
        /// 检查并轮转日志文件
        /// </summary>
        private static void CheckAndRotateLogFile()
        {
            // MaxFileSizeMB is an int multiplied by a long constant, so the product is computed as
            // a long without overflow. A limit of 0 makes every write rotate first.
            if (_currentFileSize >= _config.MaxFileSizeMB * BYTES_PER_MB)
            {
                RotateLogFile();
            }
        }

        /// <summary>
        /// 轮转日志文件
        /// </summary>
        private static void RotateLogFile()
        {
            try
            {
                // The index increments before use, so the first rotated file carries index 1.
                _fileRotationIndex++;

                // 创建新的日志文件名
                string newFileName = string.Format(
                    StringTable.GetString4859(),
                    _config.FileNamePrefix,
                    DateTime.Now.ToString(StringTable.GetCachedString1036()),
                    _fileRotationIndex,
                    StringTable.GetString4858()
                );

                // Only the path and the counter change. The next append creates the file if it is
                // missing, and the previous file is left as it is.
                _logFilePath = Path.Combine(_logDirectory, newFileName);
                _currentFileSize = File.Exists(_logFilePath) ? new FileInfo(_logFilePath).Length : 0;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetCachedString839(), StringTable.GetString4860(), ex);
            }
        }

        /// <summary>
        /// 清理过期的日志文件
        /// </summary>
        private static void CleanupOldLogFiles()
        {
            try
            {
                // Matches files starting with the configured prefix through a StringTable pattern.
                // This runs only during Initialize, so a long session never prunes.
                var logFiles = Directory.GetFiles(_logDirectory, string.Concat(_config.FileNamePrefix, StringTable.GetStringSlot2990()));

                if (logFiles.Length <= _config.MaxRetainedFiles)
                    return;

                // 按文件名排序（包含日期信息）
                Array.Sort(logFiles);

                // Names are sorted with the default culture string comparison, and the first ones
                // are treated as the oldest. With MaxRetainedFiles at 7 and 10 matches, indices 0
                // to 2 are deleted.
                int filesToDelete = logFiles.Length - _config.MaxRetainedFiles;
                for (int i = 0; i < filesToDelete; i++)
                {
                    // Each delete has its own catch so that one failed deletion does not stop the
                    // rest.
                    try
                    {
                        File.Delete(logFiles[i]);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.GetCachedString839(), StringTable.GetString4861(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetCachedString839(), StringTable.GetString4861(), ex);
            }
        }

        #endregion

        #region 嵌套类型

        /// <summary>
        /// 日志条目
        /// </summary>
        private class LogEntry2
        {
            public DateTime Timestamp { get; set; }
            public LogLevel2 Level { get; set; }
            public string Message { get; set; } = StringTable.DecodedString195();
            public int ThreadId { get; set; }
        }

        #endregion
    }
}
