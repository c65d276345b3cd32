/*
 * Appends timestamped lines to host.log in the data folder under one in-process lock. Once the
 * file exceeds 1 MiB it is rotated to host.log.1. Every error is swallowed, so logging never
 * throws to its callers.
 */
using System;
using System.IO;
using System.Text;

namespace MiveVio
{
    /// <summary>Журнал программы: Data\host.log, прежний - host.log.1.</summary>
    internal static class Log
    {
        static readonly object gate = new object();

        public static void Write(string text)
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Paths.Data);
                    string f = Path.Combine(Paths.Data, "host.log");
                    var fi = new FileInfo(f);
                    // Only one old file is kept: a log of 1,048,577 bytes is moved to .1,
                    // replacing the previous .1, and the new line then starts a fresh file.
                    if (fi.Exists && fi.Length > 1024 * 1024)
                    {
                        File.Delete(f + ".1");
                        File.Move(f, f + ".1");
                    }
                    // Each line is stamped with local time, not UTC.
                    File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n", new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }
    }
}
