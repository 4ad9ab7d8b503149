namespace AFS.AFS
{
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Where the site keeps its binaries and its logs.
    /// </summary>
    public class WebAppConfiguration
    {
        /// <summary>
        /// The site's bin folder.
        /// </summary>
        public static string getAppDir()
        {
            return Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        }

        /// <summary>
        /// The site's logs folder.
        /// </summary>
        public static string getLogsDir()
        {
            return Path.Combine(Path.GetDirectoryName(getAppDir()), "logs");
        }
    }
}
