/*
 * Turns text lines or an exception into a block framed by dashed lines, stamps every line with the
 * current time, and appends it to a daily file through FilesOperation. The file's folder is built
 * from a root, a subfolder chosen by LogType and a year-month folder. GetIns() hands out one
 * shared instance rooted at the application base directory, while GetIns(string) builds a fresh
 * instance with another root. Every method swallows its own exceptions, so logging never throws
 * into the caller.
 */
using System;
using System.Collections;
using System.Text;

namespace WELRALIX
{
    /// <summary>
    /// 依据LogType中的枚举类型，将日志写入不同的子目录，这些子目录及day的数值构成了当日日志文件的路径。
    /// </summary>
    internal class Log
    {

        /// <summary>
        /// 定义日志类型的枚举值
        /// </summary>
        public enum LogType
        {
            /// <summary>
            ///系统日志
            /// </summary>
            System = 0,
            /// <summary>
            /// 错误日志
            /// </summary>
            Error = 10,
            /// <summary>
            /// 通讯日志
            /// </summary>
            CommLog = 20,

        }
        //单实例对象
        static Log _instance = new Log();

        /// <summary>
        /// 获取单实例对象
        /// </summary>
        /// <returns>日志公共类的对象</returns>
        public static Log GetIns()
        {
            // The shared instance that ICClient writes through; its root is the application base
            // directory.
            return _instance;
        }
        /// <summary>
        /// 获取单实例对象，并指定日志文件存储的根目录。
        /// </summary>
        /// <param name="strLogPath">当日日志文件存储的根目录</param>
        /// <returns>日志公共类的对象</returns>
        public static Log GetIns(string strLogPath)
        {
            // A new instance is built on each call and not cached, so the root given here applies
            // only to the returned object.
            return new Log(strLogPath);
        }
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public Log()
        {

        }
        private object lockHelper = new object();
        /// <summary>
        /// Paths are joined by plain concatenation, so a root passed to the string constructor
        /// needs a trailing separator; without one a root of "logs" yields "logsLog\\Error\\"
        /// instead of a subfolder.
        /// </summary>
        private String LogPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 构造函数，参数：当日日志文件存储的根目录
        /// </summary>
        /// <param name="strLogPath"></param>
        public Log(String strLogPath)
        {
            LogPath = strLogPath;
        }

        #region 各种类型的写日志的方法
        /// <summary>
        /// 写日志 日期为文件名
        /// </summary>
        /// <param name="LogStr">日志内容</param>
        /// <param name="logType">错误日志类型</param>
        public void WriteLog(String LogStr, LogType logType)
        {
            try
            {
                String StrLogPath = LogPath;

                // No default branch: a value outside the three members adds no subfolder, and the
                // file lands in the year-month folder directly under the root.
                switch (logType)
                {
                    case LogType.System: StrLogPath += "Log\\System\\"; break;
                    case LogType.Error: StrLogPath += "Log\\Error\\"; break;
                    case LogType.CommLog: StrLogPath += "Readme\\CommLog\\"; break;
                }

                // Local time picks both parts: an Error entry goes to root + "Log\\Error\\" +
                // yyyyMM + "\\" + yyyy-MM-dd + ".log", so a new folder starts each month and a new
                // file each day, and entries within a day are appended.
                StrLogPath = StrLogPath + DateTime.Now.ToString("yyyyMM") + "\\";
                String LogFileName = DateTime.Now.ToString("yyyy-MM-dd") + ".log"; //文件名

                // Each write makes a new FilesOperation, whose static lock serializes writes from
                // different calls; lockHelper here is never taken.
                new FilesOperation().SaveFile(StrLogPath, LogFileName, LogStr);
            }
            catch (Exception)
            {
                //不做任何处理
            }
        }

        /// <summary>
        ///写日志 日志文件名格式："自定义文件名_yyyy-MM-dd.log"
        /// </summary>
        /// <param name="LogStr">日志内容</param>
        /// <param name="logType">错误日志类型</param>
        /// <param name="LogFileName">文件名</param>
        public void WriteLog(String LogStr, LogType logType, String LogFileName)
        {
            try
            {
                String StrLogPath = LogPath;

                switch (logType)
                {
                    case LogType.System: StrLogPath += "Log\\System\\"; break;
                    case LogType.Error: StrLogPath += "Log\\Error\\"; break;
                    case LogType.CommLog: StrLogPath += "Readme\\CommLog\\"; break;
                }

                StrLogPath = StrLogPath + DateTime.Now.ToString("yyyyMM") + "\\";
                // Same folder as the other overload; a LogFileName of "Pump" gives "Pump_"
                // followed by the date and ".log".
                String StrLogFileName = LogFileName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"; //文件名

                new FilesOperation().SaveFile(StrLogPath, StrLogFileName, LogStr);
            }
            catch (Exception)
            {
                //不做任何处理

            }
        }

        /// <summary>
        /// 写错误日志
        /// </summary>
        /// <param name="ex">错误信息对象</param>
        /// <param name="logType">错误日志类型</param>
        public void WriteErrorLog(Exception ex, LogType logType,string Remark = "")
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                // Milliseconds are not zero-padded, so 7 ms prints as ":7]" while 250 ms prints as
                // ":250]".
                string StrNow = "[" + dtNow.ToString("yyyy-MM-dd HH:mm:ss:") + dtNow.Millisecond.ToString() + "] ";
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.AppendLine("----------------------------------");
                // For an AggregateException from a faulted task, GetBaseException reaches the
                // inner cause, so these two lines show the real error while the last three show
                // the outer exception's own message, source and stack. A null ex throws here and
                // nothing is written.
                strBuilder.AppendFormat("{0} Error Msg：{1}", StrNow, ex.GetBaseException().Message);
                strBuilder.AppendLine();
                strBuilder.AppendFormat("{0} Stack：{1}", StrNow, ex.GetBaseException().StackTrace);
                strBuilder.AppendLine();
                // The LogType prints as its enum name, followed by Remark, which is empty by
                // default.
                strBuilder.AppendFormat("{0} Ect：{1} {2}", StrNow, logType, Remark);
                strBuilder.AppendLine();
                strBuilder.AppendFormat("{0} {1}", StrNow, ex.Message);
                strBuilder.AppendLine();
                strBuilder.AppendFormat("{0} {1}", StrNow, ex.Source);
                strBuilder.AppendLine();
                strBuilder.AppendFormat("{0} {1}", StrNow, ex.StackTrace);
                strBuilder.AppendLine();
                strBuilder.AppendLine("----------------------------------");
                WriteLog(strBuilder.ToString(), logType);
            }
            catch (Exception)
            {
                //不做任何处理

            }
        }

        public void WriteReadmeLog(ArrayList ltMsg, LogType logType)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                string StrNow = "[" + dtNow.ToString("yyyy-MM-dd HH:mm:ss:") + dtNow.Millisecond.ToString() + "] ";
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.AppendLine("----------------------------------");
                // Each element is cast to string, so a non-string element throws, the catch drops
                // the whole entry and nothing is written; every line in one entry shares the same
                // timestamp.
                foreach (string Curmsg in ltMsg)
                {
                    strBuilder.AppendFormat("{0} {1}", StrNow, Curmsg);
                    strBuilder.AppendLine();
                }
                strBuilder.AppendLine("----------------------------------");
                WriteLog(strBuilder.ToString(), logType);
            }
            catch (Exception)
            {
                  
            }
        }

        /// <summary>
        /// Same block as the overload above, written to the custom-named daily file instead.
        /// </summary>
        public void WriteReadmeLog(ArrayList ltMsg, LogType logType, string LogFileName)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                string StrNow = "[" + dtNow.ToString("yyyy-MM-dd HH:mm:ss:") + dtNow.Millisecond.ToString() + "] ";
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.AppendLine("----------------------------------");
                foreach (string Curmsg in ltMsg)
                {
                    strBuilder.AppendFormat("{0} {1}", StrNow, Curmsg);
                    strBuilder.AppendLine();
                }
                strBuilder.AppendLine("----------------------------------");
                WriteLog(strBuilder.ToString(), logType, LogFileName);
            }
            catch (Exception)
            {
                
            }
        }

        #endregion
    }
}
