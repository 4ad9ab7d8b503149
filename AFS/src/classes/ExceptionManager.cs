/*
 * Turns an exception into a log line and a plain-text response with the given status and the
 * exception's message.
 */
namespace AFS.classes
{
    using System;
    using System.Net;
    using System.Web;
    using global::AFS.AFS;
    using RenlazaClassLibrary.Utils;

    public class ExceptionManager
    {
        /// <summary>
        /// Logs the error and answers it with that status.
        /// </summary>
        public static void Handle(Exception ex, HttpContext context, HttpStatusCode status)
        {
            new EventLogger(WebAppConfiguration.getLogsDir()).logEvent(((int)status) + " " + ex.Message, "AFS HANDLER");
            // Clear drops any output already buffered, so only the message is sent.
            context.Response.Clear();
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "text/plain";
            context.Response.Write(ex.Message);
        }
    }
}
