// Fixes the settings of the printer named on the command line and prints their output port.
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace ZallaLor {
    class Program {
        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr hMem);

        static void Main(string[] args) {
            var ps = new PrinterSettings { PrinterName = args[0] };
            PrintAdjust.FixPrinterSettings(ps);
            var devnames = GlobalLock(ps.GetHdevnames());
            Console.WriteLine(Marshal.PtrToStringAnsi(devnames + Marshal.ReadInt16(devnames, 4)));
        }
    }
}
