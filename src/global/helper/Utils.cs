/*
 * Appends a message as one line to a text file, using App_Data/log.txt under the base directory
 * when the path is null or empty.
 */
using System;
using System.IO;

namespace global.helper
{
    public class Utils
    {
        public static void WriteLogToFile(string message, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "log.txt");
            }
            File.AppendAllText(path, message + Environment.NewLine);
        }
    }
}
