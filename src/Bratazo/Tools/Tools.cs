/*
 * Static helpers for Windows-style paths and MAC address text.
 */
using System;

namespace Bratazo.Tools
{
    class Tools
    {
        public static string GetExePath(object obj)
        {
            string p = new Uri(obj.GetType().Assembly.CodeBase).LocalPath;
            int pos = p.LastIndexOf('\\');
            // Keeps the trailing backslash: "C:\app\tool.exe" gives "C:\app\".
            return p.Substring(0, pos + 1);
        }

        public static string GetTempPath()
        {
            return Environment.GetEnvironmentVariable("TEMP") + '\\';
        }

        public static string MacToString(byte[] macAddress)
        {
            string s = macAddress[0].ToString("x2");
            // Reads exactly six bytes; for example, {0x00,0x1A,0x2B,0x3C,0x4D,0x5E} gives
            // "00-1a-2b-3c-4d-5e", and a shorter array throws.
            for (int i = 1; i < 6; i++)
                s += "-" + macAddress[i].ToString("x2");
            return s;
        }
    }
}
