// Stand-in for RenlazaClassLibrary.Utils.DbConfReader (the maker's utility library): database settings from DbConf.ini.
namespace RenlazaClassLibrary.Utils
{
    using System.Data.Common;
    using System.IO;
    using Npgsql;

    public class DbConfReader
    {
        private const string FileName = "DbConf.ini";
        private readonly string port;
        private readonly string user;
        private readonly string password;

        public string Server { get; private set; }
        public string DataBase { get; private set; }
        public string Engine { get; private set; }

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
            port = ini.ReadValue("DATABASE", "Port", "5432");
            DataBase = ini.ReadValue("DATABASE", "Database", "");
            Engine = ini.ReadValue("DATABASE", "Engine", "");
            user = ini.ReadValue("DATABASE", "User", "");
            password = ini.ReadValue("DATABASE", "Password", "");
        }

        /// <summary>
        /// An open connection to the configured database.
        /// </summary>
        public DbConnection GetConnection()
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = Server;
            builder.Port = int.Parse(port);
            builder.Database = DataBase;
            builder.Username = user;
            builder.Password = password;
            builder.Timeout = 5;
            NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
