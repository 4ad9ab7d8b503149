// Stand-in for RenlazaSplitterNET.exe (the maker's splitter program): joins the parts of a split file.
// Argument (one, the pages quote it): tpl,joinedFile[,url]
// The .tpl lists the part files in order, one name a line, relative to the .tpl's folder.
namespace RenlazaSplitterNET
{
    using System;
    using System.IO;

    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] values = args.Length == 1 ? args[0].Split(',') : new string[0];
            if (values.Length < 2)
            {
                Console.Error.WriteLine("usage: RenlazaSplitterNET tpl,joinedFile[,url]");
                return 2;
            }
            string tpl = LocalPath(values[0]);
            string joined = LocalPath(values[1]);
            string folder = Path.GetDirectoryName(Path.GetFullPath(tpl));
            try
            {
                using (FileStream output = new FileStream(joined, FileMode.Create))
                {
                    foreach (string line in File.ReadAllLines(tpl))
                    {
                        if (line.Trim().Length == 0)
                            continue;
                        using (FileStream part = File.OpenRead(Path.Combine(folder, LocalPath(line.Trim()))))
                            part.CopyTo(output);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The callers build Windows paths: on Unix their backslashes are separators.
        /// </summary>
        private static string LocalPath(string path)
        {
            path = path.Trim();
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }
    }
}
