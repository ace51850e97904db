/*
 * Appends one timestamped line per call to a daily log file, whose folder and name come from the
 * two static settings, the LogFile value and the current date.
 */
using System;
using System.IO;

namespace sysBaseBll
{
    //日志文件类型
    public enum LogFile
    {
        Log
    }

    public class LogManager
    {
        //日志文件名前缀
        public static string LogFielPrefix = string.Empty;
        //日志目录，为空时写到网站的 Log 目录
        public static string LogPath = string.Empty;

        /// <summary>
        /// 写一行日志：时间和内容，文件名为 前缀+类型+日期
        /// </summary>
        public static void WriteLog(LogFile logFile, string msg)
        {
            string path = string.IsNullOrEmpty(LogPath) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log") : LogPath;
            Directory.CreateDirectory(path);
            // With prefix "x" and LogFile.Log, the name is xLog, then the date as yyyyMMdd, then
            // .log, so each day starts a new file.
            string file = Path.Combine(path, LogFielPrefix + logFile.ToString() + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // The lock serializes appends from threads of this process so their lines don't
            // interleave.
            lock (typeof(LogManager))
            {
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
        }
    }
}
