// Stand-in for the document converter COM server (ODCCOMLib), a renderer that this platform
// lacks: it hands each document to Ghostscript.
namespace ODCCOMLib
{
    public interface ODCSRV
    {
        string serverName { get; set; }
        string printerName { get; set; }
        int JobId { get; }
        short printJobTimeout { get; set; }
        short resolution { get; set; }
        short pageType { get; set; }
        short outputFileType { get; set; }
        short ditherMode { get; set; }
        int retCode { get; }
        void ConvertDocument(string inputFile, string outputFile);
        string get_ErrorString(short code);
        void StartServerProcess();
    }

    public class ODCSRVClass : ODCSRV
    {
        public string serverName { get; set; }
        public string printerName { get; set; }
        public int JobId { get; private set; }
        public short printJobTimeout { get; set; }
        public short resolution { get; set; }
        public short pageType { get; set; }
        public short outputFileType { get; set; }
        public short ditherMode { get; set; }
        public int retCode { get; private set; }

        private static readonly string[] Resolutions = { "204x196", "204x98", "204x196", "102x98", "200", "300", "400" };
        private static readonly int[] PagePoints = { 612, 792, 612, 792, 792, 1224, 1224, 792, 612, 1008, 396, 612, 522, 756,
            842, 1191, 595, 842, 595, 842, 420, 595, 709, 1001, 499, 709 };

        /// <summary>
        /// Renders the document with Ghostscript (text files through gslp.ps); retCode is the page
        /// count, -1 for a document it cannot read, -2 for an output type it cannot make.
        /// </summary>
        public void ConvertDocument(string inputFile, string outputFile)
        {
            JobId++;
            string device;
            switch (outputFileType)
            {
                case 4: case 5: device = "tiffg3"; break;
                case 6: case 7: device = "tiffg4"; break;
                case 8: device = "tiffpack"; break;
                case 11: device = "pdfwrite"; break;
                case 12: device = "pngmono"; break;
                default: retCode = -2; return;
            }
            string args = string.Format("-q -dBATCH -dNOPAUSE -sDEVICE={0} -r{1} -sOutputFile=\"{2}\"",
                device, Resolutions[resolution], outputFile);
            if (outputFileType == 4 || outputFileType == 6)
                args += " -dFillOrder=2";
            if (pageType > 0)
                args += string.Format(" -dFIXEDMEDIA -dDEVICEWIDTHPOINTS={0} -dDEVICEHEIGHTPOINTS={1}",
                    PagePoints[pageType * 2 - 2], PagePoints[pageType * 2 - 1]);
            string input = System.IO.Path.GetFullPath(inputFile);
            args += " -c \"<</EndPage {exch pop 2 ne dup {(%%Page\\n) print flush} if}>> setpagedevice\" " +
                (input.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase)
                    ? string.Format("--permit-file-read=\"{0}\" -- gslp.ps \"{0}\"", input) : "-f \"" + input + "\"");
            var start = new System.Diagnostics.ProcessStartInfo("gs", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var gs = System.Diagnostics.Process.Start(start))
            {
                int pages = System.Text.RegularExpressions.Regex.Matches(gs.StandardOutput.ReadToEnd(), "^%%Page$",
                    System.Text.RegularExpressions.RegexOptions.Multiline).Count;
                gs.WaitForExit();
                retCode = gs.ExitCode == 0 && pages > 0 ? pages : -1;
            }
        }

        public string get_ErrorString(short code)
        {
            return code == -2 ? "output file type not supported" : "document could not be read";
        }

        public void StartServerProcess()
        {
        }
    }
}
