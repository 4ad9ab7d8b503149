// Stand-in for RenlazaClassLibrary.Utils.EventLogger and EventViewer (the maker's utility library): dated log lines.
namespace RenlazaClassLibrary.Utils
{
    using System;
    using System.IO;

    public class EventLogger
    {
        private static readonly object writeLock = new object();
        private readonly string directory;
        private readonly string fileName;

        public EventLogger(string directory) : this(directory, "AFS_" + DateTime.Now.ToString("yyyyMMdd"))
        {
        }

        public EventLogger(string directory, string fileName)
        {
            this.directory = directory;
            this.fileName = fileName;
        }

        /// <summary>
        /// Appends a dated line holding both strings to the log file in the directory.
        /// </summary>
        public void logEvent(string message, string action)
        {
            lock (writeLock)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, fileName + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + action + " | " + message + Environment.NewLine);
            }
        }
    }

    public class EventViewer
    {
        /// <summary>
        /// There is no Windows event log here: the entry goes to standard error, which mono-service and the site show.
        /// </summary>
        public static void writeInformation(string source, string message)
        {
            Console.Error.WriteLine(source + ": " + message);
        }
    }
}
