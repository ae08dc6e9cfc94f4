/*
 * Inserts the printer's port name into the DEVNAMES block of a PrinterSettings object when that
 * block's output string is empty. This only runs on systems whose default marshalling character is
 * one byte. FixPrinterSettings gets the port from GetPortForPrinter through the Win32 spooler and
 * copies the block out of the handle from GetHdevnames. It rebuilds the block with the port
 * spliced in at the output offset, passes it to SetHdevnames, and then releases the original
 * handle.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace ZallaLor {
    public class PrintAdjust {
        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("Winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("Winspool.Drv", EntryPoint = "GetPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pData, int dwBufSize, out int dwReturned);

        [DllImport("winspool.drv")]
        static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Returns the port name from level 5 printer information, or null when the printer cannot
        /// be opened.
        /// </summary>
        static string GetPortForPrinter(string szPrinterName) {
            IntPtr hPrinter;
            if (OpenPrinter(szPrinterName, out hPrinter, IntPtr.Zero)) {

                int cdwNeeded = 0;
                // This first call passes no buffer, so it only reports in cdwNeeded how many bytes
                // the level 5 data needs.
                GetPrinter(hPrinter, 5, IntPtr.Zero, 0, out cdwNeeded);
                var pAddr = Marshal.AllocHGlobal(cdwNeeded);

                GetPrinter(hPrinter, 5, pAddr, cdwNeeded, out cdwNeeded);
                ClosePrinter(hPrinter);

                // Level 5 data starts with the printer name pointer and then the port pointer, each
                // pointer-sized.
                var ans = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(pAddr, IntPtr.Size));
                Marshal.FreeHGlobal(pAddr);

                return ans;
            }
            return null;
        }
        public static void FixPrinterSettings(PrinterSettings ps) {
            // The block is handled as single-byte characters, so the rewrite runs only when the
            // default character size is one byte.
            if (Marshal.SystemDefaultCharSize == 1) {

                var port = GetPortForPrinter(ps.PrinterName);
                if (port != null) {

                    var hDevNames = ps.GetHdevnames();
                    var size = GlobalSize(hDevNames);
                    var pDevNames = GlobalLock(hDevNames);
                    var oldSize = Convert.ToInt32(size.ToUInt32());

                    // The first four 16-bit values are the DEVNAMES offsets, and index 2 is the
                    // offset of the output string.
                    var words = new short[4];
                    Marshal.Copy(pDevNames, words, 0, words.Length);

                    var oldBlock = new byte[oldSize];

                    Marshal.Copy(pDevNames, oldBlock, 0, oldSize);

                    // if the output string is empty, insert the printer's port there
                    if (oldBlock[words[2]] == 0) {

                        // Each port character takes one byte. Example: with oldSize 40, output
                        // offset 30 and port "LPT1:", newSize is 45. Bytes 0–29 are copied, the
                        // port fills 30–34, and old bytes 30–39 move to 35–44, so the old empty
                        // terminator now ends the port string.
                        var newSize = oldSize + port.Length;

                        var pNewDevNames = Marshal.AllocHGlobal(newSize);
                        var newBlock = new byte[newSize];
                        var pos = 0;

                        for (; pos < words[2]; pos++) {
                            newBlock[pos] = oldBlock[pos];
                        }
                        int oldPos = pos;
                        for (int i = 0; i < port.Length; ) {
                            // Convert.ToByte throws OverflowException for any character above 255.
                            newBlock[pos++] = Convert.ToByte(port[i++]);
                        }

                        for (; pos < newSize; pos++) {
                            newBlock[pos] = oldBlock[oldPos++];
                        }

                        Marshal.Copy(newBlock, 0, pNewDevNames, newSize);

                        Marshal.Copy(words, 0, pNewDevNames, words.Length);

                        // The new buffer is freed right after SetHdevnames returns.
                        ps.SetHdevnames(pNewDevNames);
                        Marshal.FreeHGlobal(pNewDevNames);
                    }

                    // The original handle is unlocked and freed only after its bytes have been
                    // copied.
                    GlobalUnlock(hDevNames);
                    GlobalFree(hDevNames);
                }
            }
        }
    }
}
