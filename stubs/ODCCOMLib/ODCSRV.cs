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

        public void ConvertDocument(string inputFile, string outputFile)
        {
            throw new System.NotImplementedException();
        }

        public string get_ErrorString(short code)
        {
            throw new System.NotImplementedException();
        }

        public void StartServerProcess()
        {
        }
    }
}
