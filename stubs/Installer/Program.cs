// Stand-in for the Virtual Serial Port ActiveX installer (vspax_oem_8.exe /silent), which can't
// be had here: it writes the uninstall entry that a real install leaves, with the publisher
// that Form1's install check looks for and this folder as the install location.
using System;
using Microsoft.Win32;

class Program
{
    static void Main()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Virtual Serial Port ActiveX"))
        {
            key.SetValue("Publisher", "ELTIMA Software");
            key.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
