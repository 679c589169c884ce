/*
 * Small helpers that read, create and write text files at given paths.
 */
using System;
using System.IO;
using Lanrilin.Common.Logging;

namespace Lanrilin.Common.Utilities.Services
{
    public static class StorageService
    {
        public static string ReadTextFromFilePath(string path)
        {
            var text = "";
            try
            {
                using (var inputFile = new StreamReader(path))
                {
                    text = inputFile.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // Any read failure is logged and an empty string is returned, so a missing file
                // and an empty one look the same.
                Log.Error($"ReadTextFromFilePath Exception: {e}");
            }

            return text;
        }

        public static StreamWriter CreateFile(string pathString)
        {
            // The caller owns the returned writer and must dispose it; an existing file is
            // overwritten.
            return File.CreateText(pathString);
        }

        public static void CreateFileIfNotExist(string pathString)
        {
            if (!File.Exists(pathString))
                File.CreateText(pathString).Dispose();
        }

        public static void WriteStringToFile(string pathString, string text)
        {
            // Replaces any existing content of the file.
            File.WriteAllText(pathString, text);
        }
    }
}
