using System;
using System.IO;

namespace Dofus210Launcher
{
    // journaux du launcher, dans le dossier des reglages perso
    static class Log
    {
        static readonly object sync = new object();

        public static void Write(string file, string text)
        {
            try
            {
                lock (sync)
                {
                    Directory.CreateDirectory(Config.DataDir);
                    File.AppendAllText(Path.Combine(Config.DataDir, file),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
