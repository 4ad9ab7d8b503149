/*
 * Writes service log lines to one file per day. The static constructor runs once, resolving a log
 * folder from aamSettings.ini or from a logs folder beside the assembly, creating it and storing
 * it. WriteLine opens a new EventLogger whenever the date changes, and WriteException and
 * WriteInfo pass their text to WriteLine with fixed trace levels.
 */
using System;
using System.Collections.Generic;
using RenlazaClassLibrary.Utils;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace AFSSyncLibrary
{
    public  class  Logger
    {
        static EventLogger LoggerFile;
        static string LoggerPath, LoggerDay;

        static Logger()
        {
            string strPathFile;
            IniReader GlobalReadConf = new IniReader("aamSettings.ini");

            strPathFile = Assembly.GetExecutingAssembly().CodeBase;
            strPathFile = Path.GetDirectoryName(new Uri(strPathFile).LocalPath);

            strPathFile += "\\logs\\";
            strPathFile = GlobalReadConf.ReadValue("PATH", "LOGS", strPathFile);

            EventViewer.writeInformation("AFSSYNCSERVICE", String.Format("Log path: {0}", strPathFile));
            if (!Directory.Exists(strPathFile))
            {
                Directory.CreateDirectory(strPathFile);
            }

            LoggerPath = strPathFile + "\\";
        }

        public static void WriteLine(TraceLevel Level,string strText, params object[] Aditional)
        {
            string strDay = DateTime.Now.ToString("yyyyMMdd");
            // LoggerDay starts null, so the first call creates the logger; later, the first call
            // after midnight switches to a file named with the new day.
            if (strDay != LoggerDay)
            {
                LoggerFile = new EventLogger(LoggerPath, "AFSSyncService_" + strDay);
                LoggerDay = strDay;
            }
            // Formats only when arguments are given, so argument-free text containing braces is
            // logged as is rather than throwing.
            LoggerFile.logEvent("AFS", Level.ToString() + " | " + (Aditional.Length > 0 ? String.Format(strText, Aditional) : strText));
        }

        public static void WriteException(Exception ex)
        {
            string strMessage = ex.Message;
            // Only null-reference errors get their stack trace appended.
            if (ex is NullReferenceException)
            {
                strMessage += "\n" + ex.StackTrace;
            }

            WriteLine(System.Diagnostics.TraceLevel.Error, strMessage);            
        }

        public static void WriteInfo(string strText, params object[] Aditional)
        {
            WriteLine(System.Diagnostics.TraceLevel.Info, strText, Aditional);             
        }
    }
}
