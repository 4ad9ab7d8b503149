// Stand-in for RenlazaClassLibrary.Utils.DbConfReader (the maker's utility library): database settings from DbConf.ini.
namespace RenlazaClassLibrary.Utils
{
    using System.Data.Common;
    using System.IO;
    using Npgsql;

    public class DbConfReader
    {
        public const string FileName = "DbConf.ini";

        public string Server { get; private set; }
        public string Port { get; private set; }
        public string DataBase { get; private set; }
        public string Engine { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// Reads [DATABASE] of DbConf.ini in directory.
        /// </summary>
        public DbConfReader(string directory)
        {
            string file = Path.Combine(directory, FileName);
            if (!File.Exists(file))
                throw new FileNotFoundException("Database settings not found", file);
            IniReader ini = new IniReader(file);
            Server = ini.ReadValue("DATABASE", "Server", "");
            Port = ini.ReadValue("DATABASE", "Port", "5432");
            DataBase = ini.ReadValue("DATABASE", "Database", "");
            Engine = ini.ReadValue("DATABASE", "Engine", "");
            User = ini.ReadValue("DATABASE", "User", "");
            Password = ini.ReadValue("DATABASE", "Password", "");
        }

        public string ConnectionString
        {
            get
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
                builder.Host = Server;
                builder.Port = int.Parse(Port);
                builder.Database = DataBase;
                builder.Username = User;
                builder.Password = Password;
                builder.Timeout = 5;
                return builder.ConnectionString;
            }
        }

        /// <summary>
        /// An open connection to the configured database.
        /// </summary>
        public DbConnection GetConnection()
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
