// Stand-in for the ESC-POS-USB-NET printer library, which no package registry here serves. It
// holds only the members that the print server calls. Each call adds its ESC/POS bytes to the
// document; the thermal printer itself is a device, so its plain stand-in is a file:
// PrintDocument appends the document to <PRINTERS_DIR or ./printers>/<printer name>.prn.
using System;
using System.IO;
using System.Text;

namespace ESC_POS_USB_NET.Printer
{
    /// <summary>
    /// One ESC/POS document for the printer with the given name; nothing is sent before
    /// PrintDocument.
    /// </summary>
    public class Printer
    {
        private const byte LF = 0x0A;
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;

        private readonly string printerName;
        private readonly Encoding encoding;
        private readonly MemoryStream document = new MemoryStream();

        /// <summary>
        /// Starts the document with ESC @, which resets the printer. Text is encoded in the given
        /// code page, for example IBM860.
        /// </summary>
        public Printer(string printerName, string codepage)
        {
            this.printerName = printerName;
            encoding = Encoding.GetEncoding(codepage);
            Command(ESC, (byte)'@');
        }

        /// <summary>
        /// Prints one line of text; null prints an empty line.
        /// </summary>
        public void Append(string value)
        {
            byte[] text = encoding.GetBytes(value ?? "");
            document.Write(text, 0, text.Length);
            Command(LF);
        }

        /// <summary>
        /// Prints one line of text in bold (ESC E 1) and switches bold off again (ESC E 0).
        /// </summary>
        public void BoldMode(string value)
        {
            Command(ESC, (byte)'E', 1);
            Append(value);
            Command(ESC, (byte)'E', 0);
        }

        public void AlignLeft()
        {
            Command(ESC, (byte)'a', 0);
        }

        public void AlignCenter()
        {
            Command(ESC, (byte)'a', 1);
        }

        public void NewLines(int lines)
        {
            for (int i = 0; i < lines; i++)
            {
                Command(LF);
            }
        }

        /// <summary>
        /// GS ! n: the high nibble of n is the width multiplier less one, the low nibble the height's.
        /// </summary>
        public void NormalWidth()
        {
            Command(GS, (byte)'!', 0x00);
        }

        public void DoubleWidth2()
        {
            Command(GS, (byte)'!', 0x11);
        }

        public void DoubleWidth3()
        {
            Command(GS, (byte)'!', 0x22);
        }

        public void PartialPaperCut()
        {
            Command(GS, (byte)'V', 1);
        }

        public void FullPaperCut()
        {
            Command(GS, (byte)'V', 0);
        }

        /// <summary>
        /// ESC p m t1 t2: a pulse on drawer pin 2, on for 120 ms and off for 240 ms.
        /// </summary>
        public void OpenDrawer()
        {
            Command(ESC, (byte)'p', 0, 60, 120);
        }

        /// <summary>
        /// Sends the document to the printer: here it is appended to the printer's file.
        /// </summary>
        public void PrintDocument()
        {
            string folder = Environment.GetEnvironmentVariable("PRINTERS_DIR") ?? "printers";
            Directory.CreateDirectory(folder);
            using (FileStream file = new FileStream(Path.Combine(folder, printerName + ".prn"), FileMode.Append))
            {
                document.WriteTo(file);
            }
        }

        private void Command(params byte[] bytes)
        {
            document.Write(bytes, 0, bytes.Length);
        }
    }
}
