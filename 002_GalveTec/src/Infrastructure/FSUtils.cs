/*
 * Reads a file's text or lines, retrying up to 100 times with a 1 ms pause after any exception, so
 * a file briefly held by another process can still be read.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalveTec.Infrastructure
{
    class FSUtils
    {
        public static async Task<(bool success, string text)> ReadFileTextAsync(string filePath)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    var text = File.ReadAllText(filePath);
                    return (true, text);
                }
                catch
                {
                }

                await Task.Delay(1);
            }

            // After every attempt fails, the text reader reports failure with an empty string,
            // while the line reader below throws instead.
            return (false, "");
        }

        public static async Task<string[]> ReadFileLinesAsync(string filePath)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    return File.ReadAllLines(filePath);
                }
                catch
                {
                }

                await Task.Delay(1);
            }

            throw new Exception("Couldn't read lines from " + filePath);
        }
    }
}
