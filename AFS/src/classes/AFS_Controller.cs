namespace AFS.classes
{
    using System;
    using System.Data.Common;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using global::AFS.AFS;
    using Renlaza.Common.Business.Rules;
    using Renlaza.Common.Communication.Component;
    using Renlaza.Common.Entities;
    using RenlazaClassLibrary.Utils;

    /// <summary>
    /// The site's file rules: hashes, the report of changed files to the synchronization service,
    /// and the files, projects and tokens that the download handler reads from the database.
    /// </summary>
    public class AFS_Controller
    {
        private static readonly AFS_Controller controller = new AFS_Controller();

        public static AFS_Controller GetController()
        {
            return controller;
        }

        /// <summary>
        /// The MD5 of the text, in upper-case hex.
        /// </summary>
        public string GetMD5String(string text)
        {
            using (MD5 md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The MD5 of the file's content, in upper-case hex.
        /// </summary>
        public string GetMD5FileString(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
                return ToHex(md5.ComputeHash(stream));
        }

        /// <summary>
        /// The X code of an upload: the MD5 of the file's length.
        /// </summary>
        public string GetHashCode(int length)
        {
            return GetMD5String(length.ToString());
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in hash)
                hex.Append(b.ToString("X2"));
            return hex.ToString();
        }

        /// <summary>
        /// With high availability on (setting 2217), tells this machine's AFS synchronization service
        /// that a file was written or deleted, so that it hands the change on to its peers.
        /// </summary>
        public void NewFileReport(string vdir, string name, bool isDelete)
        {
            try
            {
                if (new Setting().Get(2217).Value != "1")
                    return;
                AFSHighAvailability current = null;
                foreach (AFSHighAvailability item in new Renlaza.Common.Business.Rules.AFS().GetAFSHighAvailability())
                {
                    foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    {
                        if (current == null && item.ip == address.ToString())
                            current = item;
                    }
                }
                if (current == null)
                    return;
                string message = (isDelete ? "keyNewDeleteFile =" : "keyNewFileReport =") + (vdir.EndsWith("\\") ? vdir : vdir + "\\") + "=" + name;
                new Client().SendMessage(current.ip, int.Parse(current.port), message);
            }
            catch (Exception ex)
            {
                new EventLogger(WebAppConfiguration.getLogsDir()).logEvent("NEW FILE REPORT ERROR : " + ex.Message, "AFS CONTROLLER");
            }
        }

        /// <summary>
        /// Whether the project sends its files by private (single use) email links.
        /// </summary>
        public bool GetEmailIsPrivate(string projectId)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = RuleBase.Command(connection, "SELECT email_is_private FROM project WHERE id = @p0", int.Parse(projectId)))
            {
                object value = command.ExecuteScalar();
                return value is bool && (bool)value;
            }
        }

        public bool IsTokenValidate(string token)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = RuleBase.Command(connection, "SELECT COUNT(*) FROM afs_token WHERE token = @p0 AND expiration > now()", token))
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// The file with that guid; null when there is none.
        /// </summary>
        public AFSFileInfo GetDataFile(string guid, bool isEmail)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = RuleBase.Command(connection,
                "SELECT id, guid, name, full_path, views, item_id, item_type FROM afs_file WHERE guid = @p0", guid))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                return new AFSFileInfo
                {
                    Id = reader.GetInt32(0),
                    Guid = reader.GetString(1),
                    Name = reader.GetString(2),
                    FullPath = reader.GetInt32(3),
                    views = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4),
                    ItemId = reader.GetInt32(5),
                    ItemType = reader.GetInt32(6)
                };
            }
        }

        public void UpdateViews(string guid, int views)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = RuleBase.Command(connection, "UPDATE afs_file SET views = @p1 WHERE guid = @p0", guid, views))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// The ServiceDesk folder of an item type, as the ServiceDesk page names them.
        /// </summary>
        public string GetFolderASDK(string itemType)
        {
            switch (int.Parse(itemType))
            {
                case 0: return "ServiceCalls";
                case 1: return "Incidents";
                case 2: return "Problems";
                case 3: return "Changes";
                case 4: return "Solutions";
                case 5: return "Tasks";
                case 6: return "Services";
                case 7: return "SLAs";
                case 10: return "Cases";
                case 11: return "News";
                case 12: return "Mail";
                case 13: return "General";
            }
            throw new ArgumentException("Unknown item type " + itemType);
        }

        private static DbConnection Open()
        {
            return new DbConfReader(WebAppConfiguration.getAppDir()).GetConnection();
        }
    }
}
