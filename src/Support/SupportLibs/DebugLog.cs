/*
 * Opens one shared append-mode UTF-16 stream to !debug.txt in the current directory when the class
 * is first used; it has no AutoFlush.
 */
using System.IO;
using System.Text;

namespace Ru.RenleRen.Support.SupportLibs
{
  public static class DebugLog
  {

    static string currDir = Directory.GetCurrentDirectory();

    public static StreamWriter DebugLogStream = new StreamWriter(Path.Combine(currDir, "!debug.txt"), true, UnicodeEncoding.Unicode);
  }
}
