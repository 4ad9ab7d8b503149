/*
 * Static helpers that remove directories and files and swallow any I/O error; deleteOlderFiles
 * walks only the immediate subdirectories of a folder and uses isAllowed to skip deny-listed names
 * before checking their age.
 */
namespace AFS
{
    using System;
    using System.IO;

  public class FileManager
  {
    public FileManager() {}

    public static void deleteDirectory(String target)
    {
      if ( Directory.Exists(target) )
        try
        {
          Directory.Delete(target, true);
        }
        catch ( Exception ) {}
    }


    public static void DeleteFile(string pathFile)
    {
      if (File.Exists(pathFile))
      {
        try
        {
          File.Delete(pathFile);
        }
        catch (Exception) { }
      }
    }

    public static void deleteOlderFiles(String target, double daysToDelete)
    {
      DateTime time;
      TimeSpan difference;

      String[] dirs = Directory.GetDirectories(target);

      foreach ( String dir in dirs )
      if ( isAllowed(dir) )
      {
        time = Directory.GetLastWriteTime(dir);
        difference = System.DateTime.Now - time;
        try
        {
          // Age is taken from the directory's last write time; with daysToDelete 1.0, a folder
          // last written 30 hours ago (1.25 days) is removed with all its contents.
          if ( difference.TotalDays >= daysToDelete )
          Directory.Delete(dir,true);
        }
        catch ( Exception ) {}
      }
    }
    
    private static bool isAllowed(String Directory)
    {
      // Only the last path segment is compared, case-insensitively: "C:\site\Images" yields
      // "Images", which matches "IMAGES", so the folder is kept.
      String temp = Directory;
      int pos = Directory.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
      if ( pos != -1 ) temp = Directory.Substring(pos+1);

      foreach ( String d in DenyDirectories )
      {
        if ( temp.ToUpper().Equals(d.ToUpper()) ) return false;
      }
      return true;
    }

    private static String[] DenyDirectories = {"IMAGES", "CVS"};
  }
}
