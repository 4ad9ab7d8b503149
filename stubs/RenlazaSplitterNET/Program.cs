// Stand-in for RenlazaSplitterNET.exe (the maker's splitter program): joins the parts of a split file.
// Arguments (one string, commas between): tpl,joinedFile[,url]
// The .tpl lists the part files in order, one name a line, relative to the .tpl's folder.
namespace RenlazaSplitterNET
{
    using System;
    using System.IO;

    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] values = string.Join(" ", args).Split(',');
            if (values.Length < 2)
            {
                Console.Error.WriteLine("usage: RenlazaSplitterNET tpl,joinedFile[,url]");
                return 2;
            }
            string tpl = LocalPath(values[0]);
            string joined = LocalPath(values[1]);
            string folder = Path.GetDirectoryName(Path.GetFullPath(tpl));
            string partial = joined + ".joining";
            try
            {
                using (FileStream output = new FileStream(partial, FileMode.Create))
                {
                    foreach (string line in File.ReadAllLines(tpl))
                    {
                        if (line.Trim().Length == 0)
                            continue;
                        using (FileStream part = File.OpenRead(Path.Combine(folder, LocalPath(line.Trim()))))
                            part.CopyTo(output);
                    }
                }
                if (File.Exists(joined))
                    File.Delete(joined);
                File.Move(partial, joined);
                return 0;
            }
            catch (Exception ex)
            {
                File.Delete(partial);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The callers build Windows paths: on Unix their backslashes are separators.
        /// </summary>
        private static string LocalPath(string path)
        {
            path = path.Trim().Trim('"');
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }
    }
}
