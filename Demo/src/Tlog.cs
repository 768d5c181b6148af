/*
 * Writes text messages as lines to a log file in the RfidLog directory, which the constructor
 * creates if missing. setlogfile must run first to choose the file and open the stream, then
 * addLog appends each message, and Closefs closes the file.
 */
using System;
using System.IO;

namespace Demo
{
    public class TLog
    {
        private String logfilename; //日志文件名，含路径
        private FileStream fs;
        private StreamWriter sw;
        private String logpath = "\\RfidLog";

        public TLog()
        {
            if (!Directory.Exists(logpath)) Directory.CreateDirectory(logpath);
        }

        ~TLog()
        {
        }

        private String GetLogPath()
        {
            // Each time part is padded to two digits, so 9:05:07 gives "\RfidLog\Log090507.log".
            return logpath + "\\Log" + String.Format("{0,2:00}", DateTime.Now.Hour) +
                   String.Format("{0,2:00}", DateTime.Now.Minute) +
                   String.Format("{0,2:00}", DateTime.Now.Second) + ".log";
        }

         public void setlogfile(String filename)
           {
               if (filename.Trim() != "") //如果参数输入的含路径字符串为不为空则使用用户的文件路径
               {
                   logfilename = filename;
               }
               else
               {
                   logfilename = GetLogPath(); //如果用户传过来的参数为空，则使用默认的文件名。该文件名格式为"Log"+"时分秒".log

               }
               if (fs != null) fs.Close(); // a second call closes the file of the first
               // OpenOrCreate keeps existing content and starts writing at offset zero.
               fs = new FileStream(logfilename, FileMode.OpenOrCreate);
               sw = new StreamWriter(fs);
           }

        public void addLog(String msg)
        {
            // Before setlogfile has set a file name, messages are silently dropped.
            if (String.IsNullOrEmpty(logfilename)) return;
            // Moving to the end makes each message append rather than overwrite earlier content;
            // the flush after every write leaves nothing buffered at the old position.
            fs.Seek(0, SeekOrigin.End);
            try
            {
                sw.WriteLine(msg);
                sw.Flush();
            }
            finally
            {
            }
        }

        public void Closefs()
        {
            fs.Close();
        }
    }
}
