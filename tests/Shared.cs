using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using Renlaza.Common.Business.Rules;
using RenlazaClassLibrary.Utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the test projects share (linked into each): the checkout's root, shell commands, the site script and SQL.
    /// </summary>
    public static class Shared
    {
        public static readonly string Root = FindRoot();

        /// <summary>Runs a command with bash; it must succeed.</summary>
        public static void Bash(string command)
        {
            Process process = Process.Start(new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardInput = true });
            process.StandardInput.WriteLine(command);
            process.StandardInput.Close();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>A fresh copy of a folder.</summary>
        public static void Copy(string from, string to)
        {
            Bash("rm -rf " + to + " && cp -r " + from + " " + to);
        }

        /// <summary>AFS/run-site.sh (start SITE_DIR PORT, or stop PORT), after the prefix (ip netns exec NS).</summary>
        public static void RunSite(string arguments, string prefix = "")
        {
            Bash(prefix + "bash " + Path.Combine(Root, "AFS", "run-site.sh") + " " + arguments);
        }

        /// <summary>The first value a statement gives, on the database of DbConf.ini in binDir; values are @p0, @p1, ...</summary>
        public static object Sql(string binDir, string sql, params object[] values)
        {
            using (DbConnection connection = new DbConfReader(binDir).GetConnection())
            using (DbCommand command = RuleBase.Command(connection, sql, values))
                return command.ExecuteScalar();
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}
