// Stand-in for Renlaza.Common.Business.Rules (the maker's common library): settings and AFS tables over PostgreSQL.
namespace Renlaza.Common.Business.Rules
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using Renlaza.Common.Entities;
    using RenlazaClassLibrary.Utils;

    public abstract class RuleBase
    {
        /// <summary>
        /// A connection made from DbConf.ini in the folder of this assembly.
        /// </summary>
        protected static DbConnection Open()
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(RuleBase).Assembly.CodeBase).LocalPath);
            return new DbConfReader(folder).GetConnection();
        }

        /// <summary>
        /// A command whose values are the parameters @p0, @p1, ... (the site's rules use it too).
        /// </summary>
        public static DbCommand Command(DbConnection connection, string sql, params object[] values)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    public class Setting : RuleBase
    {
        /// <summary>
        /// The setting with that id; its Value is null when there is no row.
        /// </summary>
        public SettingInfo Get(int id)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection, "SELECT value FROM setting WHERE id = @p0", id))
            {
                object value = command.ExecuteScalar();
                return new SettingInfo { Id = id, Value = value == null || value is DBNull ? null : value.ToString() };
            }
        }

        public void Update(SettingInfo setting)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection,
                "INSERT INTO setting (id, value) VALUES (@p0, @p1) ON CONFLICT (id) DO UPDATE SET value = EXCLUDED.value",
                setting.Id, setting.Value))
            {
                command.ExecuteNonQuery();
            }
        }
    }

    public class AFS : RuleBase
    {
        public List<AFSHighAvailability> GetAFSHighAvailability()
        {
            List<AFSHighAvailability> items = new List<AFSHighAvailability>();
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection,
                "SELECT id, ip, port, url, is_primary, priority FROM afs_high_availability ORDER BY priority, id"))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    items.Add(new AFSHighAvailability
                    {
                        id = reader.GetInt32(0),
                        ip = reader.IsDBNull(1) ? null : reader.GetString(1),
                        port = reader.IsDBNull(2) ? null : reader.GetString(2),
                        url = reader.IsDBNull(3) ? null : reader.GetString(3),
                        isPrimary = reader.GetInt32(4),
                        priority = reader.GetInt32(5)
                    });
                }
            }
            return items;
        }

        public void AddFileToQueue(int sourceServerId, int targetServerId, string message)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection,
                "INSERT INTO afs_queued_file (source_server_id, target_server_id, notification_message) VALUES (@p0, @p1, @p2)",
                sourceServerId, targetServerId, message))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The files queued for that target server and not yet processed, oldest first.
        /// </summary>
        public List<AFSHighAvailabilityQueuedFile> GetQueuedFiles(int serverId)
        {
            List<AFSHighAvailabilityQueuedFile> files = new List<AFSHighAvailabilityQueuedFile>();
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection,
                "SELECT id, source_server_id, notification_message, registration_date FROM afs_queued_file " +
                "WHERE target_server_id = @p0 AND NOT processed ORDER BY id", serverId))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    files.Add(new AFSHighAvailabilityQueuedFile
                    {
                        Id = reader.GetInt32(0),
                        SourceServerId = reader.GetInt32(1),
                        NotificationMessage = reader.GetString(2),
                        RegistrationDate = reader.GetDateTime(3)
                    });
                }
            }
            return files;
        }

        public void SetFileQueueProcessResult(int id, bool processed)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection, "UPDATE afs_queued_file SET processed = @p1 WHERE id = @p0", id, processed))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The default AFS url (setting 300).
        /// </summary>
        public string GetDefaultServer()
        {
            return new Setting().Get(300).Value ?? string.Empty;
        }
    }
}
