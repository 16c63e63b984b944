/*
 * Classifies a Windows system into a WindowsVersion value; SystemInfo does this once for the
 * running machine. The constructor folds the major and minor version into one number. Where one
 * number is shared by a desktop and a server release, it tells them apart by whether the
 * registry's ProductName contains "Server". Any version or platform not matched stays Other.
 */
using System;
using Microsoft.Win32;

namespace Garbenia.Install
{
    /// <summary>
    /// Which Windows this is, by version number and, where one number stands for two systems,
    /// whether it is a server edition.
    /// </summary>
    public class OSVersionEx
    {
        public enum WindowsVersion
        {
            Other,
            WindowsXP,
            WindowsServer2003,
            WindowsVista,
            Windows7,
            WindowsServer2008,
            WindowsServer2008R2,
            Windows8,
            Windows81
        }

        public static readonly OSVersionEx SystemInfo = new OSVersionEx(Environment.OSVersion);

        public OSVersionEx(OperatingSystem system)
        {
            Version = WindowsVersion.Other;
            // Non-NT platforms stay Other, and the registry is never read.
            if (system.Platform != PlatformID.Win32NT)
                return;
            // If the value or key is missing, the result is empty text, so the system counts as a
            // desktop.
            bool server = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "") as string ?? "").Contains("Server");
            // Version 6.1 gives 61, which becomes Windows7, or WindowsServer2008R2 on a server.
            switch (system.Version.Major * 10 + system.Version.Minor)
            {
                case 51: Version = WindowsVersion.WindowsXP; break;
                case 52: Version = WindowsVersion.WindowsServer2003; break;
                case 60: Version = server ? WindowsVersion.WindowsServer2008 : WindowsVersion.WindowsVista; break;
                case 61: Version = server ? WindowsVersion.WindowsServer2008R2 : WindowsVersion.Windows7; break;
                // The server editions of 6.2 and 6.3 have no member of their own and stay Other.
                case 62: Version = server ? WindowsVersion.Other : WindowsVersion.Windows8; break;
                case 63: Version = server ? WindowsVersion.Other : WindowsVersion.Windows81; break;
            }
        }

        public WindowsVersion Version { get; private set; }
    }
}
