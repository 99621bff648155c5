/*
 * Appends text lines to daily log files through one static writer that Write and WriteService
 * share. Each call builds the path from the folder and today's date and creates the folder if
 * needed. Under one lock it then reuses the open writer when its path matches, or closes it and
 * opens the new file in append mode. Because the two methods use different file names, alternating
 * between them reopens a file each time, and a new day rolls to a new file. Every line is flushed
 * at once, and a failure to open or write drops that line without error.
 */
using System;
using System.IO;



namespace MiriLin.Utils
{
    /// <summary>
    /// Remembers the path it was opened with, so LogFileWriter can tell whether the next line goes
    /// to the same file.
    /// </summary>
    public class MyStreamWriter : StreamWriter
    {
        private string fileName;
        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        public MyStreamWriter(string path, bool append)
            : base(path,append)
        {
            fileName = path;
        }
    }

    /// <summary>
    /// 信息输出组件(到文本文件)。
    /// </summary>
    public class LogFileWriter
    {
        //此变量用于保存前一条信息对应的MyStreamWriter对象。
        //所以此对象用于输出相邻的两条信息(而不一定是连续的两条信息)时就可以节省系统资源。
        private static MyStreamWriter myWriter = null;

        //同步变量，使记录行为具有排他性。
        private static object sync = new object();

        /// <summary>
        /// Files are named yyyy-MM-dd.log inside pathName, with the date taken from the clock on
        /// each call.
        /// </summary>
        public static void Write(string pathName, string logText)
        {
            string logFileName = DateTime.Now.ToString("yyyy-MM-dd") + ".log";



            // CreateDirectory returns without error if the folder already exists.
            if (!Directory.Exists(pathName))
            {
                Directory.CreateDirectory(pathName);
            }
            string path = Path.Combine(pathName, logFileName);
            // This lock covers the whole if/else below; the inner locks on the same object are
            // re-entered by the same thread and add no further exclusion.
            lock (sync)
            if (myWriter == null)
            {
                //实例化MyStreamWriter类。
                try
                {
                    myWriter = new MyStreamWriter(path, true);
                }
                catch
                {
                    // With no writer left, the next call tries to open the file again; this line
                    // is lost.
                    myWriter = null;
                    return;
                }
                lock (sync)
                {
                    try
                    {
                        myWriter.WriteLine(logText);
                        myWriter.Flush();
                    }
                    catch
                    {
                    }
                }

            }
            else
            {
                //如果与上一条记录对应的日志文件相同...
                if (myWriter.FileName == path)
                {
                    //输出信息。
                    lock (sync)
                    {
                        try
                        {
                            myWriter.WriteLine(logText);
                            myWriter.Flush();
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    //尝试关闭上一文件并打开本次对应的文件。
                    try
                    {
                        // Releases the previous file, from an earlier day or from WriteService,
                        // before the new one is opened.
                        myWriter.Close();
                        myWriter.Dispose();
                        myWriter = new MyStreamWriter(path, true);
                    }
                    catch
                    {
                        myWriter = null;
                        return;
                    }
                    //输出信息。
                    lock (sync)
                    {
                        try
                        {
                            myWriter.WriteLine(logText);
                            myWriter.Flush();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Same flow as Write, but the files are named Service plus the date, so they differ from
        /// Write's file even in the same folder and force a reopen when calls alternate.
        /// </summary>
        public static void WriteService(string pathName, string logText)
        {
            string logFileName = "Service" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";



            if (!Directory.Exists(pathName))
            {
                Directory.CreateDirectory(pathName);
            }
            string path = Path.Combine(pathName, logFileName);
            lock (sync)
            if (myWriter == null)
            {
                //实例化MyStreamWriter类。
                try
                {
                    myWriter = new MyStreamWriter(path, true);
                }
                catch
                {
                    myWriter = null;
                    return;
                }
                lock (sync)
                {
                    try
                    {
                        myWriter.WriteLine(logText);
                        myWriter.Flush();
                    }
                    catch
                    {
                    }
                }

            }
            else
            {
                //如果与上一条记录对应的日志文件相同...
                if (myWriter.FileName == path)
                {
                    //输出信息。
                    lock (sync)
                    {
                        try
                        {
                            myWriter.WriteLine(logText);
                            myWriter.Flush();
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    //尝试关闭上一文件并打开本次对应的文件。
                    try
                    {
                        myWriter.Close();
                        myWriter.Dispose();
                        myWriter = new MyStreamWriter(path, true);
                    }
                    catch
                    {
                        myWriter = null;
                        return;
                    }
                    //输出信息。
                    lock (sync)
                    {
                        try
                        {
                            myWriter.WriteLine(logText);
                            myWriter.Flush();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
