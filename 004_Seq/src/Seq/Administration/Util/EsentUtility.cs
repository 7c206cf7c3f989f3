/*
 * Runs Windows' esentutl in defragment mode on a named database within a folder, and treats exit
 * code zero as success.
 */
using System;
using System.IO;

namespace Seq.Administration.Util
{
    public static class EsentUtility
    {
        public static bool TryDefragment(string databaseFolder, string databaseName, TextWriter cout)
        {
            var esentUtlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "esentutl.exe");
            // A null name becomes empty and embedded double quotes are stripped, so the name stays
            // one quoted argument; for example, my"db becomes "mydb".
            var quotedName = "\"" + (databaseName ?? "").Replace("\"", "") + "\"";
            var exitCode = CaptiveProcess.Run(esentUtlPath, "/d " + quotedName, cout.WriteLine, cout.WriteLine, databaseFolder, null);
            return exitCode == 0;
        }
    }
}
