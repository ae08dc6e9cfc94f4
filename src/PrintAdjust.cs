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

        [DllImport("Winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("Winspool.Drv", EntryPoint = "GetPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pData, int dwBufSize, out int dwReturned);

        [DllImport("winspool.drv")]
        static extern bool ClosePrinter(IntPtr hMem);

        static string GetPortForPrinter(string szPrinterName) {
            IntPtr hPrinter;
            if (OpenPrinter(szPrinterName, out hPrinter, IntPtr.Zero)) {

                int cdwNeeded = 0;
                // The first call passes no buffer and only reports the byte size that level 5
                // needs.
                GetPrinter(hPrinter, 5, IntPtr.Zero, 0, out cdwNeeded);
                var pAddr = Marshal.AllocHGlobal(cdwNeeded);

                GetPrinter(hPrinter, 5, pAddr, cdwNeeded, out cdwNeeded);
                // The printer handle can be closed here because the data already sits in pAddr.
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
            // DEVNAMES offsets count characters, so the byte arithmetic below holds only when a
            // character is one byte.
            if (System.Runtime.InteropServices.Marshal.SystemDefaultCharSize == 1) {

                var port = PrintAdjust.GetPortForPrinter(ps.PrinterName);
                if (port != null) {

                    var handle1 = ps.GetHdevnames();
                    var size = GlobalSize(handle1);
                    var ptr1 = GlobalLock(handle1);
                    var intSize = Convert.ToInt32(size.ToUInt32());

                    // These are the four DEVNAMES words: driver, device and output offsets, then
                    // the default flag.
                    var tmpArr1 = new short[4];
                    Marshal.Copy(ptr1, tmpArr1, 0, 4);

                    var tmpArr2 = new byte[intSize];

                    Marshal.Copy(ptr1, tmpArr2, 0, intSize);

                    // if the output string is empty, insert the printer's port there
                    if (tmpArr2[tmpArr1[2]] == 0) {

                        // The port goes at the output offset, in front of the empty string's
                        // terminator, which then ends it.
                        var newSize = intSize + port.Length;

                        var ptr2 = Marshal.AllocHGlobal(newSize);
                        var tmpArr3 = new byte[newSize];
                        var cnt1 = 0;

                        for (; cnt1 < tmpArr1[2]; cnt1++) {
                            tmpArr3[cnt1] = tmpArr2[cnt1];
                        }
                        int offs1 = cnt1;
                        for (int cnt2 = 0; cnt2 < port.Length; ) {
                            // Convert.ToByte throws if a port character is above 255.
                            tmpArr3[cnt1++] = Convert.ToByte(port[cnt2++]);
                        }

                        // The rest of the old block moves up by the port length. For example, with
                        // the output offset at 20 and the port "LPT1:", old byte 20 lands at 25.
                        for (; cnt1 < newSize; cnt1++) {
                            tmpArr3[cnt1] = tmpArr2[offs1++];
                        }

                        Marshal.Copy(tmpArr3, 0, ptr2, newSize);

                        Marshal.Copy(tmpArr1, 0, ptr2, 4);

                        ps.SetHdevnames(ptr2);
                        Marshal.FreeHGlobal(ptr2);
                    }

                    GlobalUnlock(handle1);
                    GlobalFree(handle1);
                }
            }
        }
    }
}
