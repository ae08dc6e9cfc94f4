/*
 * Each test sets a PRINTERS list of name=port pairs, runs PrintAdjust.FixPrinterSettings on
 * settings for one printer, then reads the driver, device and output strings back out of the
 * DEVNAMES block to check the output port.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Xunit;

namespace ZallaLor {
    public class PrintAdjustTests {
        static PrinterSettings Fix(string printer) {
            Environment.SetEnvironmentVariable("PRINTERS", "Office=LPT1:;Label=USB001");
            var ps = new PrinterSettings { PrinterName = printer };
            PrintAdjust.FixPrinterSettings(ps);
            return ps;
        }

        // driver, device and output strings of the settings' DEVNAMES block
        static string[] Names(PrinterSettings ps) {
            var block = ps.GetHdevnames();
            // Offsets 0, 2 and 4 are the first three 16-bit words of the block; each holds the
            // byte offset of a null-terminated ANSI string.
            return Array.ConvertAll(new[] { 0, 2, 4 }, i => Marshal.PtrToStringAnsi(block + Marshal.ReadInt16(block, i)));
        }

        [Fact]
        public void KnownPrinterGetsItsPort() {
            Assert.Equal(new[] { "winspool", "Label", "USB001" }, Names(Fix("Label")));
        }

        [Fact]
        public void UnknownPrinterKeepsEmptyOutput() {
            Assert.Equal(new[] { "winspool", "Nowhere", "" }, Names(Fix("Nowhere")));
        }

        [Fact]
        public void OutputThatNamesAPortIsLeftAsItIs() {
            var ps = Fix("Office");
            // A second pass over settings already given LPT1: must leave that output unchanged.
            PrintAdjust.FixPrinterSettings(ps);
            Assert.Equal(new[] { "winspool", "Office", "LPT1:" }, Names(ps));
        }
    }
}
