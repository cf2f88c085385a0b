/*
 * Turns input documents into fax-ready TIFF files and returns the page count. ConvertDocument
 * sniffs each input. Print streams are rendered by pcl6.exe beside the assembly or, when that is
 * absent, by a service reached over a named pipe. Images that GDI+ opens with a recognised
 * compression are copied or re-encoded as CCITT4 by ConvertImageFile. Anything else goes to the
 * ODCSRV COM component. ConvertDocuments converts several inputs to temporary TIFFs and merges
 * them with TiffJoinImages. _retCode is state shared between the two: ConvertDocument sets it and
 * ConvertDocuments reads it after each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using Encoder = System.Drawing.Imaging.Encoder;

namespace WelsaRix.FaxServer.Imaging
{
    /// <summary>
    /// FaxDocumentServer - Fax Document Server
    /// </summary>
    public class FaxDocumentServer
    {
        /// <summary>
        /// fax document server logging
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FaxDocumentServer));

        /// <summary>
        /// Values of the TIFF Compression tag that IsFaxImage recognises. A file whose tag holds
        /// any other value, or has no tag, is rejected as a fax image unless the colour path forces
        /// None. In the TIFF standard, 32773 is PackBits.
        /// </summary>
        private const int TiffCompressionNone = 1;
        private const int TiffCompression1D = 2;
        private const int TiffCompressionCCITT3 = 3;
        private const int TiffCompressionCCITT4 = 4;
        private const int TiffCompressionLzw = 5;
        private const int TiffCompressionRle = 32773;

        /// <summary>
        /// Tag id of the TIFF Compression field, read with GetPropertyItem.
        /// </summary>
        private const int TagTiffCompression = 259;
        /// <summary>
        /// Width in pixels used two ways: as the widest image accepted without conversion, and as
        /// the page width sent to the print service.
        /// </summary>
        private const int FaxPageWidth = 1728;
        /// <summary>
        /// Function code placed in PrintServiceJob.Function for the render-to-file request sent
        /// over the pipe.
        /// </summary>
        private const int PstFnRenderToFile = 1;

        /// <summary>
        /// Core document server component
        /// </summary>
        private ODCCOMLib.ODCSRV _docServer;

        /// <summary>
        /// The pipe request and its reply use this layout. It is laid out sequentially as twelve
        /// Int32 fields, three inline 128-character strings and four reserved Int32 slots.
        /// StructSize is filled with Marshal.SizeOf, so adding or reordering fields changes what is
        /// sent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class PrintServiceJob
        {
            public Int32 StructSize;

            public Int32 Function;
            public Int32 Result;

            public Int32 Flags;
            public Int32 JobId;

            public Int32 FileType;
            public Int32 PagesRendered;

            public Int32 Compression;
            public Int32 Options;

            public Int32 HorizontalResolution;
            public Int32 VerticalResolution;

            public Int32 PageWidth;

            /// <summary>
            /// ByValTStr stores the string inline in the marshalled block. A full path that does
            /// not fit in 128 characters, terminator included, is truncated.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String InputFile;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String OutputFile;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String NotifyPath;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Int32[] Reserved;
        }


        /// <summary>
        /// Win32 CallNamedPipe connects to the pipe, writes the input buffer, reads the reply into
        /// the output buffer and closes the pipe, returning nonzero on success. The class instance
        /// is marshalled as an in-only copy, so the reply is only visible through lpOutBuffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Int32 CallNamedPipe(String lpNamedPipeName, PrintServiceJob lpInBuffer,
            Int32 nInBufferSize, IntPtr lpOutBuffer, Int32 nOutBufferSize, ref Int32 lpBytesRead, Int32 nTimeOut);

        /// <summary>
        /// Supports color, or just color-to-mono, conversions.
        /// </summary>
        private bool _colorSupport;

        /// <summary>
        /// Result of the latest ConvertDocument call. It holds a page count for image and
        /// print-stream inputs and the COM retCode otherwise; values of zero or below mean failure.
        /// </summary>
        private int _retCode;

        /// <summary>
        /// Gets or sets Server Name. This can be either the machine name,
        /// the IP address or the "LocalHost" literal
        /// </summary>
        public string ServerName
        {
            get
            {
                return _docServer.serverName;
            }
            set
            {
                _docServer.serverName = value;
            }
        }

        /// <summary>
        /// Gets or sets Printer Name
        /// </summary>
        public string PrinterName
        {
            get
            {
                return _docServer.printerName;
            }
            set
            {
                _docServer.printerName = value;
            }
        }

        /// <summary>
        /// Gets the Job Id
        /// </summary>
        public int JobId
        {
            get
            {
                return _docServer.JobId;
            }
        }

        /// <summary>
        /// Gets or sets Server timeout
        /// </summary>
        public int JobTimeout
        {
            get
            {
                return _docServer.printJobTimeout;
            }
            set
            {
                // The COM property is a short. Under default unchecked arithmetic, values above
                // 32767 wrap around instead of throwing.
                _docServer.printJobTimeout = (short)value;
            }
        }

        /// <summary>
        /// Gets or sets Resolution
        /// </summary>
        public OutputResolutions OutputResolution
        {
            get
            {
                // The raw COM number is cast as is, so a value not listed in OutputResolutions
                // comes back as an undefined enum value.
                return (OutputResolutions)_docServer.resolution;
            }
            set
            {
                _docServer.resolution = (short)value;
            }
        }
        /// <summary>
        /// Gets or sets Page size
        /// </summary>
        public PageTypes PageType
        {
            get
            {
                return (PageTypes)_docServer.pageType;
            }
            set
            {
                _docServer.pageType = (short)value;
            }
        }
        /// <summary>
        /// Gets or sets Output File Type
        /// </summary>
        public OutputFileTypes OutputFileType
        {
            get
            {
                return (OutputFileTypes)_docServer.outputFileType;
            }
            set
            {
                _docServer.outputFileType = (short)value;
            }
        }

        /// <summary>
        /// Gets or sets DitherMode
        /// </summary>
        public DitherModes DitherMode
        {
            get
            {
                return (DitherModes)_docServer.ditherMode;
            }
            set
            {
                _docServer.ditherMode = (short)value;
            }
        }

        /// <summary>
        /// When false, IsFaxImage rejects every image that is not 1 bit per pixel, so such files
        /// fall through to the COM converter. When true, they are re-encoded by ConvertImageFile.
        /// </summary>
        public bool EnableColorImages
        {
            get
            {
                return _colorSupport;
            }
            set
            {
                _colorSupport = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the FaxDocumentServer class
        /// </summary>
        public FaxDocumentServer()
        {
            // The default output is TIFF G3 normal. ConvertDocuments swaps this to PackBits while
            // it builds its temporary files.
            _docServer = new ODCCOMLib.ODCSRVClass();
            _docServer.outputFileType = (short)OutputFileTypes.TiffG3Normal;
        }

        /// <summary>
        /// Converts a document (from one file to another)
        /// </summary>
        public int ConvertDocument(string inputFile, string outputFile)
        {
            // Both values are filled in by IsFaxImage; pageCount becomes the result on the image
            // path.
            int pageCount = 0;
            bool convert = false;

            try
            {
                // The order of checks matters. The raw-byte print-stream check runs first, the
                // GDI+ image check second, and the COM converter handles whatever neither claims.
                if (IsPrintStream(inputFile))
                {
                    this._retCode = ConvertPrintStream(inputFile, outputFile);
                }
                else if (IsFaxImage(inputFile, ref pageCount, ref convert))
                {
                    if (convert)
                    {
                        // Nothing is written when the first page cannot be converted.
                        if (FaxDocumentServer.ConvertImageFile(inputFile, outputFile) == 0)
                            pageCount = 0;
                    }
                    else
                    {
                        // The source already suits fax, so it is copied byte for byte, overwriting
                        // any existing output file.
                        File.Copy(inputFile, outputFile, true);
                    }
                    // The page count read from the source is reported even when the image is
                    // converted; ConvertImageFile's own count only tells whether it failed.
                    this._retCode = pageCount;
                }
                else
                {
                    // The COM converter reports its outcome through retCode rather than a return
                    // value.
                    _docServer.ConvertDocument(inputFile, outputFile);
                    this._retCode = _docServer.retCode;
                }
            }
            catch
            {
                // A failure on any of the three paths, including the print-stream timeout,
                // surfaces as this one generic message; the original exception is not attached.
                throw new Exception("internal conversion error");
            }
            // A zero or negative result throws using the COM component's error string for its own
            // retCode, whichever path produced the result. For example, a print stream that
            // renders 0 pages gives the COM component's last error text.
            if (this._retCode <= 0)
                throw new Exception(_docServer.get_ErrorString((short)_docServer.retCode));
            return this._retCode;
        }

        /// <summary>
        /// Converts a document (from one file to another)
        /// </summary>
        public int ConvertDocuments(string[] inputFiles, string outputFile)
        {
            // A single input is converted straight to the requested output type; no temporary file
            // or join is used.
            if (inputFiles.Length == 1)
            {
                return ConvertDocument(inputFiles[0], outputFile);
            }

            int pageCount = 0;

            string[] tempFiles = new string[inputFiles.Length];
            // The intermediate files are written as PackBits TIFF. The caller's type is saved here
            // and restored after the loop and in the catch path.
            int outputType = _docServer.outputFileType;
            if (tempFiles.Length > 1)
            {
                _docServer.outputFileType = (short)OutputFileTypes.TiffPackbits;
            }

            int documentIndex = 0;
            foreach (string file in inputFiles)
            {
                try
                {
                    // The temporary name sits beside the input, for example "a.doc" becomes
                    // "a.doc.tiff". It is recorded before conversion so that cleanup also covers a
                    // partly written file.
                    tempFiles[documentIndex] = file + ".tiff";
                    // Page counts from all inputs are summed, for example 2 + 3 gives 5 for the
                    // final result.
                    pageCount += ConvertDocument(file, tempFiles[documentIndex]);
                }
                catch
                {
                    // Deletes every temporary file named so far. Null slots belong to inputs not
                    // yet reached, and File.Delete does not throw for a path that does not exist.
                    foreach (string delFile in tempFiles)
                    {
                        if (delFile != null)
                            File.Delete(delFile);
                    }
                    _docServer.outputFileType = (short)outputType;
                    throw new Exception("internal conversion error");
                }

                if (this._retCode <= 0)
                {
                    foreach (string delFile in tempFiles)
                    {
                        if (delFile != null)
                            File.Delete(delFile);
                    }
                    throw new Exception(_docServer.get_ErrorString((short)this._retCode));
                }
                ++documentIndex;
            }

            // Restore the original output type
            _docServer.outputFileType = (short)outputType;

            // The merged output is always CCITT4-compressed, whatever the caller's output type.
            // The temporary files are deleted afterwards.
            TiffJoinImages(tempFiles, outputFile, System.Drawing.Imaging.EncoderValue.CompressionCCITT4);
            foreach (string delFile in tempFiles)
            {
                File.Delete(delFile);
            }
            return pageCount;
        }

        public void StartServerProcess()
        {
            // Forwards to the COM component, which starts its server process.
            _docServer.StartServerProcess();
        }

        /// <summary>
        /// Returns ImageCodecInfo based on its mime-type
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        public static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            // Linear search for an exact, case-sensitive match on MimeType; returns null when no
            // installed encoder matches.
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; j++)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Returns true only when GDI+ can open the file and its compression is recognised. It sets
        /// convert when a re-encode is needed: the image is wider than 1728 pixels, its vertical
        /// resolution is below half the horizontal, or it is not 1 bit per pixel. For example,
        /// 204×98 dpi gives 98 &lt; 102, so convert is set, while 204×196 dpi is left as it is.
        /// </summary>
        private bool IsFaxImage(string imageFile, ref int pageCount, ref bool convert)
        {
            convert = false;
            Image faxImage = null;

            try
            {
                faxImage = Image.FromFile(imageFile);
            }
            catch
            {
                return false;
            }

            int compression = -1;
            try
            {
                PropertyItem propItem = faxImage.GetPropertyItem(TagTiffCompression);
                // Builds the 16-bit tag value from its first two bytes, low byte first. If the tag
                // is missing, GetPropertyItem throws and compression stays -1, which the switch
                // below rejects.
                compression = propItem.Value[1] << 8 | propItem.Value[0];
            }
            catch (Exception)
            {
            }

            try
            {
                // Formats without a page dimension throw here and are treated as a single page.
                pageCount = faxImage.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
            }
            catch
            {
                pageCount = 1;
            }

            // Check for images of wrong resolution
            if ((faxImage.Width > FaxPageWidth) ||
                (faxImage.VerticalResolution < faxImage.HorizontalResolution/2.0))
            {
                convert = true;
            }

            // An image that is not 1 bit per pixel is rejected when colour support is off.
            // Otherwise it is forced through conversion and its compression is treated as None, so
            // the switch accepts it whatever its original encoding.
            if (faxImage.PixelFormat != System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
            {
                if (!_colorSupport)
                {
                    // Gray and color not supported so exit
                    faxImage.Dispose();
                    return false;
                }
                convert = true;
                compression = TiffCompressionNone;
            }

            faxImage.Dispose();

            // We know about these compression methods.  Anything else and we will convert.
            switch (compression)
            {
                case TiffCompression1D:
                case TiffCompressionCCITT3:
                case TiffCompressionCCITT4:
                case TiffCompressionLzw:
                case TiffCompressionNone:
                case TiffCompressionRle:
                    return true;
                default:
                    break;
            }
            return false;
        }

        public static int ConvertImageFile(string imageFile, string outputFile)
        {
            // Passes dpi 0 to the three-argument overload.
            return ConvertImageFile(imageFile, outputFile, 0);
        }

        /// <summary>
        /// Converts the supplied image file if necessary and saves the file 
        /// as the specified output file.  The aim is to produce a decent "fax" 
        /// image.
        /// </summary>
        /// <param name="imageFile">Source image</param>
        /// <param name="outputFile">Converted image file to write</param>
        /// <param name="dpi">Desired dpi. If this is &lt; 150 then output DPI will be 200.
        /// If it is &lt;= 0 then source image and output image will have same DPI</param>
        static public int ConvertImageFile(string imageFile, string outputFile, int dpi)
        {
            // Make a bitmap out of the  image
            ImageCodecInfo myImageCodecInfo;

            // Takes the first installed encoder whose MIME type is exactly "image/tiff".
            myImageCodecInfo = GetEncoderInfo("image/tiff");
            Bitmap faxImage = (Bitmap)Image.FromFile(imageFile);
            // Only the first page is converted here; later pages are read from a second instance
            // of the source below.
            Bitmap converted = ImageConverter.ConvertImage(faxImage, dpi);

            // If the first page cannot be converted, 0 is returned and no output file is created.
            if (converted == null)
            {
                faxImage.Dispose();
                return 0;
            }
            // When ImageConverter returns a new bitmap, the source is disposed and the new bitmap
            // becomes the object that writes the multipage file.
            if (converted != faxImage)
            {
                faxImage.Dispose();
                faxImage = converted;
            }

            // The GDI+ multipage sequence is Save with MultiFrame for page one, SaveAdd with
            // FrameDimensionPage for each further page, then SaveAdd with Flush. Calling these out
            // of order leaves an incomplete TIFF.
            EncoderParameters myEncoderParameters = new EncoderParameters(2);
            myEncoderParameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
            myEncoderParameters.Param[1] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionCCITT4);

            // Add all the other pages

            Bitmap otherImages = (Bitmap)Image.FromFile(imageFile);
            // A second copy of the source is opened so its active frame can move through pages
            // 2..n while faxImage stays the writer.
            int frames;
            try
            {
                frames = otherImages.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
            }
            catch
            {
                frames = 1;
            }

            int i = 0;
            // i counts loop passes, so it equals the source frame count even when a later page
            // fails to convert and is skipped. For example, a 3-page source whose page 2 fails
            // gives a 2-page file and a result of 3.
            for (int frame = 0; frame < frames; frame++)
            {
                if (frame == 0)
                {
                    faxImage.Save(outputFile, myImageCodecInfo, myEncoderParameters);
                }
                else
                {
                    otherImages.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, frame);
                    converted = ImageConverter.ConvertImage(otherImages, dpi);
                    if (converted != null)
                    {
                        myEncoderParameters = new EncoderParameters(2);
                        myEncoderParameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                        myEncoderParameters.Param[1] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                        faxImage.SaveAdd(converted, myEncoderParameters);
                        // ImageConverter may return the very bitmap it was given; only a
                        // separately created bitmap is disposed here.
                        if (converted != otherImages)
                        {
                            converted.Dispose();
                        }
                    }
                }

                ++i;
            }
            otherImages.Dispose();

            // Save the Tiff and close the stream
            myEncoderParameters = new EncoderParameters(1);
            // Flush closes the multipage file; pages added before this point are not finished
            // without it.
            myEncoderParameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
            faxImage.SaveAdd(myEncoderParameters);
            faxImage.Dispose();

            return i;
        }

        /// <summary>
        /// Returns false when the file cannot be opened. Otherwise it reads at most 128 bytes and
        /// looks for a print-language signature anywhere in them, not only at the start.
        /// </summary>
        private bool IsPrintStream(string printFile)
        {
            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(printFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch
            {
                return false;
            }

            // Look for a print language signature in the first bytes of the file.
            // If found, that means we're dealing with a print stream.
            // If not, we're dealing with something else.

            byte[] buffer = new byte[128];
            // A short file leaves the rest of the buffer as zeros, which match none of the
            // signatures.
            fileStream.Read(buffer, 0, buffer.Length);
            fileStream.Close();

            // Do compound document and PDF checks first
            if ((buffer[0] == 0xD0) && (buffer[1] == 0xCF))
                return false;

            // The compound-document and PDF headers are checked first so those files are never
            // taken for print streams, even if a signature appears later in the first 128 bytes.
            if ((buffer[0] == (byte)'%') && (buffer[1] == (byte)'P') && (buffer[2] == (byte)'D') && (buffer[3] == (byte)'F'))
                return false;

            // Signatures are tried in this order, and the first one found in the buffer returns
            // true.
            string[] printLanguages = { 
                "\x1bE",                        // PCL5E language    
                "\x1b%-12345X",                 // Printer Job Language
                "%!PS",                         // PostScript language            
                "\x1b&l",                       // PCL5E language
                "\x1b(s",                       // PCL5 language
                "@PJL ENTER LANGUAGE"};         // PJL command

            foreach (string language in printLanguages)
            {
                int len = 0;
                bool found = false;
                // On a mismatch the current byte is checked again as the signature's first
                // character, so a signature that directly follows a partial match of itself
                // is found.
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (language[len] == (char)buffer[i])
                    {
                        len++;
                        if (len == language.Length)
                        {
                            found = true;
                            break;
                        }
                    }
                    else
                    {
                        len = (language[0] == (char)buffer[i]) ? 1 : 0;
                    }
                }

                if (found)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the number of pages rendered; 0 makes ConvertDocument fail. pcl6.exe beside the
        /// assembly is preferred, and the named-pipe print service is used only when it is absent.
        /// </summary>
        private int ConvertPrintStream(string inputFile, string outputFile)
        {
            int pagesRendered = 0;

            string spoolDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string pclExe = Path.Combine(spoolDir, "pcl6.exe");
            // test for pcl6.exe
            if (File.Exists(pclExe))
            {
                // Asks the renderer for a G3 TIFF at outputFile. Both paths are quoted so that
                // spaces in them survive.
                string pclParams = string.Format(" -dNOPAUSE -sDEVICE=tiffg3 -sOutputFile=\"{0}\" \"{1}\"", outputFile, inputFile);
                _log.Debug("ivoking: " + pclExe);
                _log.Debug("params: " + pclParams);

                // set Pcl6 fonts directory
                string pcl6FontsDir = System.Environment.GetEnvironmentVariable("PCLFONTSOURCE");

                // PCLFONTSOURCE is set only when it is unset or empty. It is set for the whole
                // process, so later calls and the child process inherit it. The value uses forward
                // slashes and ends with one.
                if (String.IsNullOrEmpty(pcl6FontsDir))
                {
                    pcl6FontsDir = Path.Combine(spoolDir, "fonts").Replace("\\", "/");
                    pcl6FontsDir += "/"; // otherwise Pcl doesn't like it
                    System.Environment.SetEnvironmentVariable("PCLFONTSOURCE", pcl6FontsDir);
                }

                // The renderer's exit code is only logged; success is judged by the page count of
                // the file it writes.
                Process pclProcess = Process.Start(pclExe, pclParams);

                // ten minutes should be enough; a renderer still running then is stopped and the
                // conversion fails
                if (!pclProcess.WaitForExit(600 * 1000))
                {
                    pclProcess.Kill();
                    throw new Exception("print stream conversion timed out");
                }

                // count pages
                try
                {
                	// If the output file is missing or unreadable, the exception is swallowed and
                	// pagesRendered stays 0.
                	Image renderedDoc = Image.FromFile(outputFile);
                	pagesRendered = renderedDoc.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                	renderedDoc.Dispose();
                }
                catch (Exception)
                {
                }

                _log.DebugFormat("exit code: {0}, pages rendered: {1}", pclProcess.ExitCode, pagesRendered);
            }
            else
            {
                // Fallback route: a render request for CCITT4 output at 200×200 dpi, 1728 pixels
                // wide, with full input and output paths, sent to a local named pipe.
                PrintServiceJob renderJob = new PrintServiceJob();

                renderJob.StructSize = Marshal.SizeOf(renderJob);
                renderJob.Function = PstFnRenderToFile;

                renderJob.Compression = TiffCompressionCCITT4;
                renderJob.HorizontalResolution = 200;
                renderJob.VerticalResolution = 200;
                renderJob.PageWidth = FaxPageWidth;

                renderJob.InputFile = Path.GetFullPath(inputFile);
                renderJob.OutputFile = Path.GetFullPath(outputFile);

                Int32 jobSize = Marshal.SizeOf(renderJob);
                // An unmanaged buffer of the same size receives the reply. It is copied back into
                // renderJob only when the call succeeds. On failure or after the 15-second
                // timeout, PagesRendered keeps its initial 0.
                IntPtr jobData = Marshal.AllocHGlobal(jobSize);

                Marshal.StructureToPtr(renderJob, jobData, false);

                int bytesRead = 0;

                if (CallNamedPipe("\\\\.\\pipe\\fcprintsvc", renderJob, jobSize, jobData, jobSize, ref bytesRead, 15 * 1000) != 0)
                    Marshal.PtrToStructure(jobData, renderJob);

                // The structure holds only inline strings and integers, so freeing the block
                // releases everything StructureToPtr wrote.
                Marshal.FreeHGlobal(jobData);

                pagesRendered = renderJob.PagesRendered;
            }

            return pagesRendered;
        }

        /// <summary>
        /// Joins the pages of the given image files into one multipage TIFF file.
        /// </summary>
        /// <param name="imageFiles"></param>
        /// <param name="outputFile"></param>
        /// <param name="encoderValue"></param>
        public void TiffJoinImages(string[] imageFiles, string outputFile, EncoderValue encoderValue)
        {
            try
            {
                // A single file is copied unchanged; its compression is not changed to
                // encoderValue.
                if (imageFiles.Length == 1)
                {
                    File.Copy(imageFiles[0], outputFile, true);
                    return;
                }
                ImageCodecInfo tiffCodecInfo = GetEncoderInfo("image/tiff");
                // The first file is opened a second time to act as the writer; its own frame 0 is
                // written by the Save call below.
                Bitmap image = (Bitmap)Bitmap.FromFile(imageFiles[0]);
                EncoderParameters myEncoderParameters = new EncoderParameters(2);
                myEncoderParameters.Param[0] =
                        new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                myEncoderParameters.Param[1] =
                        new EncoderParameter(Encoder.Compression, (long)encoderValue);

                int pageCount = 0;

                for (int i = 0; i < imageFiles.Length; i++)
                {
                    Bitmap other = (Bitmap)Bitmap.FromFile(imageFiles[i]);
                    // Pages from every file, the first one included, are appended in order. For
                    // example, inputs of 2 and 3 pages give a 5-page output.
                    for (int frame = 0; frame < other.GetFrameCount(FrameDimension.Page); frame++)
                    {
                        other.SelectActiveFrame(FrameDimension.Page, frame);
                        if (pageCount == 0)
                        {
                            // This Save writes the writer's active frame, frame 0 of the first
                            // file, and starts the multipage output.
                            image.Save(outputFile, tiffCodecInfo, myEncoderParameters);
                        }
                        else
                        {
                            myEncoderParameters = new EncoderParameters(2);
                            myEncoderParameters.Param[0] =
                                new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                            myEncoderParameters.Param[1] =
                                new EncoderParameter(Encoder.Compression, (long)encoderValue);
                            image.SaveAdd(other, myEncoderParameters);
                        }

                        ++pageCount;
                    }
                    other.Dispose();
                }
                myEncoderParameters = new EncoderParameters(1);
                myEncoderParameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
                // Flush completes the multipage TIFF before the writer is released.
                image.SaveAdd(myEncoderParameters);
                image.Dispose();
            }
            catch (System.Exception)
            {
                // The exception is rethrown unchanged, so callers see the original error and
                // stack.
                throw;
            }
        }
    }
}
