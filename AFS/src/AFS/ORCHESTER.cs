namespace AFS.AFS
{
    using System;
    using System.IO;
    using System.Text;
    using System.Web;
    using RenlazaClassLibrary.Encryption;
    using RenlazaClassLibrary.Utils;

    /// <summary>
    /// Shared services of the site's pages: the log, listings, and the security and file-name rules.
    /// </summary>
    public class ORCHESTER
    {
        private static readonly string[] deniedExtensions = { ".aspx", ".ascx", ".asax", ".ashx", ".asmx", ".axd", ".config", ".cs", ".vb" };

        public EventLogger Logger = new EventLogger(WebAppConfiguration.getLogsDir());

        /// <summary>
        /// The address of the site, e.g. http://server:port/afs/
        /// </summary>
        public string getTotalUrl(HttpRequest request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/') + "/";
        }

        /// <summary>
        /// The names of the files in path matching pattern, each followed by '|'.
        /// </summary>
        public string listFiles(string path, string pattern)
        {
            StringBuilder list = new StringBuilder();
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path, pattern))
                    list.Append(Path.GetFileName(file)).Append('|');
            }
            return list.ToString();
        }

        public string listExtFiles(string path, string ext)
        {
            return listFiles(path, "*." + ext.TrimStart('.', '*'));
        }

        /// <summary>
        /// The installers (.exe) and the part templates (.tpl) under path.
        /// </summary>
        public string listFilesMySoftware(string path)
        {
            StringBuilder list = new StringBuilder();
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    string extension = Path.GetExtension(file).ToUpper();
                    if (extension == ".EXE" || extension == ".TPL")
                        list.Append(Path.GetFileName(file)).Append('|');
                }
            }
            return list.ToString();
        }

        /// <summary>
        /// The security string is the application id encrypted with Crypto.
        /// </summary>
        public bool verifySecurityString(string sst, string appId)
        {
            if (string.IsNullOrEmpty(sst))
                return false;
            try
            {
                return new Crypto(new Crypto.SymmProvEnum()).Decrypting(sst) == appId;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// False for what the site would run or that configures it.
        /// </summary>
        public bool isAValidExtension(string path)
        {
            string extension = Path.GetExtension(path.Trim()).ToLower();
            return Array.IndexOf(deniedExtensions, extension) == -1;
        }

        /// <summary>
        /// Whether path is basePath or lies under it.
        /// </summary>
        public bool isInsideFolder(string basePath, string path)
        {
            string root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return (Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A part of a split file: name.ext.001 or name.ext.tpl
        /// </summary>
        public bool IsPartFile(string name)
        {
            string[] parts = name.Split('.');
            if (parts.Length < 3)
                return false;
            string last = parts[parts.Length - 1];
            if (last.ToLower() == "tpl")
                return true;
            if (last.Length == 0)
                return false;
            foreach (char c in last)
            {
                if (!char.IsDigit(c))
                    return false;
            }
            return true;
        }

        private static DbConfReader Configuration()
        {
            return new DbConfReader(WebAppConfiguration.getAppDir());
        }

        public static bool testIsConnected()
        {
            try
            {
                using (Configuration().GetConnection())
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string testGetConfiguredServer()
        {
            return Configuration().Server;
        }

        public static string testGetConfiguredDataBase()
        {
            return Configuration().DataBase;
        }

        public static string testGetConfiguredEngine()
        {
            return Configuration().Engine;
        }

        public static bool testCanSaveLogs()
        {
            try
            {
                new EventLogger(WebAppConfiguration.getLogsDir()).logEvent("LOG TEST", "TESTING");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
