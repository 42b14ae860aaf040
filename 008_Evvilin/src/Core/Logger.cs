/*
 * Static logging front end: each public method takes a level string from ResourceStrings and hands
 * it to WriteLog together with the message. The two exception variants first append the
 * exception's message, and in LogExceptionWithStack also its stack trace, each joined by a
 * separator supplied by ResourceStrings.
 */
using System;
using System.IO;
using App.Resources;

namespace Core
{
    /// <summary>
    /// 日志工具类
    /// </summary>
    public static partial class Logger
    {
        #region 字段

        private static string? _logFilePath = null;
        private static readonly object _lock = new object();
        private static StreamWriter? _writer = null;
        private static bool _initialized = false;

        #endregion

        #region 公共方法

        /// <summary>
        /// 记录 Info 日志
        /// </summary>
        public static void LogInfo(string message) => WriteLog(ResourceStrings.GetString74(), message);

        /// <summary>
        /// 记录 Warn 日志
        /// </summary>
        public static void LogWarning(string message) => WriteLog(ResourceStrings.GetString75(), message);

        /// <summary>
        /// 记录 Error 日志
        /// </summary>
        public static void LogError(string message) => WriteLog(ResourceStrings.GetString76(), message);

        /// <summary>
        /// 记录日志，可附带异常消息
        /// </summary>
        /// <param name="message">消息内容</param>
        /// <param name="ex">可选异常对象</param>
        public static void LogMessageWithException(string message, Exception? ex = null)
        {
            // When ex is null only the message is written; otherwise ex.Message is appended after
            // a separator, without the stack trace.
            string finalMessage = ex == null ? message : message + ResourceStrings.GetString78() + ex.Message;
            WriteLog(ResourceStrings.GetString77(), finalMessage);
        }

        /// <summary>
        /// 记录日志（附带异常时包含堆栈信息）
        /// </summary>
        public static void LogExceptionWithStack(string message, Exception? ex = null)
        {
            string level = ResourceStrings.GetString79();
            // Also appends StackTrace after a second separator; for an exception that was never
            // thrown StackTrace is null and the interpolation inserts nothing.
            string finalMessage = ex == null ? message : $"{message}{ResourceStrings.GetString78()}{ex.Message}{ResourceStrings.GetString80()}{ex.StackTrace}";
            WriteLog(level, finalMessage);
        }

        #endregion
    }
}
