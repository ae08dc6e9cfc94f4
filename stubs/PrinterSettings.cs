// Stand-in for System.Drawing.Printing.PrinterSettings, whose DEVNAMES calls Mono leaves
// unimplemented: only the members that PrintAdjust and its example call. It keeps the driver,
// device and output names of an ANSI DEVNAMES block, allocated by the kernel32 stand-in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Drawing.Printing {
    public class PrinterSettings {
        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalAlloc(int uFlags, UIntPtr dwBytes);

        // driver, device and output
        readonly string[] names = { "winspool", null, "" };

        public string PrinterName {
            get { return names[1]; }
            set { names[1] = value; }
        }

        public IntPtr GetHdevnames() {
            var words = new short[4];
            var strings = new List<byte>();
            for (int i = 0; i < 3; i++) {
                words[i] = (short)(8 + strings.Count);
                strings.AddRange(Encoding.Default.GetBytes(names[i] + "\0"));
            }
            var block = GlobalAlloc(0, new UIntPtr((uint)(8 + strings.Count)));
            Marshal.Copy(words, 0, block, 4);
            Marshal.Copy(strings.ToArray(), 0, block + 8, strings.Count);
            return block;
        }

        public void SetHdevnames(IntPtr hdevnames) {
            for (int i = 0; i < 3; i++) {
                names[i] = Marshal.PtrToStringAnsi(hdevnames + Marshal.ReadInt16(hdevnames, 2 * i));
            }
        }
    }
}
