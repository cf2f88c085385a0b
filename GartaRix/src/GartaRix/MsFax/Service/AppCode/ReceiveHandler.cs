/*
 * Stages received faxes on disk and forwards them to the fax API. FaxXmlWriter saves the details
 * of each received TIFF as an XML file in an xfax folder under the application directory and moves
 * the TIFF beside it. ProcessQueue later reads that XML back through FaxXMLReader into the public
 * fields, posts the image and fields with GartaRixConnection.PostReceivedFax, and archives both
 * files once the API accepts them. The public fields carry data from the read to the post, so
 * calls on one instance must not overlap.
 */
namespace GartaRix.MsFax.Service.AppCode {
    using System;
    using System.IO;
    using System.Xml;
    using log4net;
    
    /// <summary>
    /// FaxXMLReader fills the public fields and ProcessQueue then posts them. Each read starts from
    /// null, so a failed read leaves no earlier file's data in place.
    /// </summary>
    class ReceiveHandler {

        private static readonly ILog log = LogManager.GetLogger(typeof(ReceiveHandler));

        public String _CalledNumber;
        public String _CallingNumber;
        public String _ConnectSpeed;
        public String _ConnectTime;
        public String _ReceiveFile;
        public String _PagesReceived;
        public String _RemoteId;
        public String _ReferredId;
        public String _FaxResult;
        
        /// <summary>
        /// Write the supportive XML data file for a received TIFF file and move the TIFF file beside it
        /// </summary>
        /// <param name="ReceiveFile">TIFF file</param>
        public void FaxXmlWriter(String calledNumber,String callingNumber,String connectSpeed,String ConnectTime,
            String ReceiveFile,String pagesReceived,String remoteId,String referredId,String faxResult)
        {
                               
            // Both files are named after the TIFF: "fax1.tif" gives xfax\fax1.tif and
            // xfax\fax1.tif.xml.
            String xFaxDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xfax");
            String fileName = Path.GetFileName(ReceiveFile);
            
            // If the folder can't be found or created, nothing is written and the TIFF stays where
            // it is.
            if (CheckDirectoryExist(xFaxDir))
            {
                try
                {

                    using (XmlWriter writer = XmlWriter.Create(xFaxDir + "\\" + fileName + ".xml"))
                    {

                        writer.WriteStartDocument();
                        writer.WriteStartElement("ReceivedFax");
                        writer.WriteStartElement("FaxInfo");

                        writer.WriteElementString("CalledNumber", calledNumber);
                        writer.WriteElementString("CallingNumber", callingNumber);
                        writer.WriteElementString("ConnectSpeed", connectSpeed);
                        // The original path is stored, before the move below changes it.
                        writer.WriteElementString("ReceiveFile", ReceiveFile);
                        writer.WriteElementString("ConnectTime", ConnectTime);
                        writer.WriteElementString("PagesReceived", pagesReceived);
                        writer.WriteElementString("RemoteId", remoteId);
                        writer.WriteElementString("ReferredId", referredId);
                        writer.WriteElementString("FaxResult", faxResult);

                        writer.WriteEndElement(); //FaxInfo
                        writer.WriteEndElement(); //ReceivedFax
                        writer.WriteEndDocument();
                    }
                }
                catch (Exception expCreateXML)
                {
                    Console.WriteLine("XMLCreateException:" + expCreateXML.Message);
                    log.Info("XMLCreateException:" + expCreateXML.Message);
                                    
                }

                // The move runs even when writing the XML failed, so a TIFF can reach xfax without
                // its XML.
                try
                {
                    // File.Move throws if a file of that name already exists in xfax, and that
                    // error is only logged.
                    File.Move(ReceiveFile, xFaxDir + "\\" + fileName);

                }
                catch (Exception expMoveFile)
                {
                    Console.WriteLine("FileMoveException:" + expMoveFile.Message);
                    log.Info("FileMoveException:" + expMoveFile.Message);

                }
            }

                                    
       }

        /// <summary>
        /// fileName is the TIFF path in xfax, and its details are expected at fileName + ".xml".
        /// Returns 1 when the API accepted the fax and archiving did not throw, otherwise 0.
        /// </summary>
        public int ProcessQueue(GartaRixConnection connection, string fileName) {
            int iQueue = 0;
            try
            {
                Console.WriteLine("Processing: " + fileName);
                log.Info("Processing: " + fileName);

                // The reader swallows its errors, so the fields it could not read are null.
                FaxXMLReader(fileName + ".xml");

                // send the fax image to the API
                FaxStatus status = connection.PostReceivedFax(_CalledNumber,_CallingNumber,_ConnectSpeed,_ConnectTime,fileName,
                    _PagesReceived,_RemoteId,_ReferredId);

               
                // The post above uses fileName as the image path, not the ReceiveFile path from
                // the XML; a field left null by a failed read makes PostReceivedFax return Error.
                Console.WriteLine("FaxResult: " + status.Result + " JobId: " + status.JobId);
                log.Info("FaxResult: " + status.Result + " JobId: " + status.JobId);

                // anything but an 'Error' indicates a successful receipt of the fax by the API
                if (status.Result != FaxResult.Error)
                {
                    // mark successful files to be archived
                    ArchiveFax(fileName);
                    // Set only after ArchiveFax returns; since ArchiveFax rethrows, an archive
                    // failure leaves 0.
                    iQueue = 1;
                }
                else
                {
                    iQueue = 0;
                }
                
            }
            catch (Exception expQueueProc)
            {
                Console.WriteLine("ProcessQueueException:" + expQueueProc.Message);
                log.Info("ProcessQueueException:" + expQueueProc.Message);
                               
            }

            return iQueue;
        }

        /// <summary>
        /// Move original received file and Xml file to the archive directory
        /// </summary>
        /// <param name="filename"></param>
        private void ArchiveFax(string filename)
        {
            try
            {
                string tiffName = Path.GetFileName(filename);
                string xmlFile = tiffName + ".xml";
                // The archive is xfax\archive under the application directory. Its creation result
                // is not checked, so a failure shows up as a File.Move exception.
                string archiveDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xfax\\archive");

                CheckDirectoryExist(archiveDir);

                // If the archive already holds a TIFF of that name, neither file is moved and the
                // call still counts as success.
                if (!File.Exists(archiveDir + "\\" + tiffName))
                {
                    File.Move(filename, archiveDir + "\\" + tiffName);
                    // The TIFF moves first, so if this second move fails the TIFF is already
                    // archived and the XML stays in xfax.
                    File.Move(filename + ".xml", archiveDir + "\\" + xmlFile);
                }
            }
            catch (Exception expFileArch)
            {
               Console.WriteLine(expFileArch.Message);
               log.Info(expFileArch.Message);
               // Rethrown so that ProcessQueue does not count the fax as processed.
               throw; 
            }
        }
        
        /// <summary>
        /// Creates the folder when it is missing; returns false only when the check or the creation
        /// throws.
        /// </summary>
        private bool CheckDirectoryExist(string dir)
        {
            bool yesDir = false;

            try {
                if (Directory.Exists(dir))
                {
                    yesDir = true;
                }
                else
                {
                    Directory.CreateDirectory(dir);
                    yesDir = true;
                }
            }
            catch (Exception expDirChk)
            {
                Console.WriteLine(expDirChk.Message);
                log.Info(expDirChk.Message);
                yesDir = false;
            }

            return yesDir;
        }

        public void FaxXMLReader(String ReceivedXML)
        {
            _CalledNumber = _CallingNumber = _ConnectSpeed = _ReceiveFile = _ConnectTime = null;
            _PagesReceived = _RemoteId = _ReferredId = _FaxResult = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Expects a root element with a FaxInfo child, as FaxXmlWriter produces.
                doc.Load(ReceivedXML);

                XmlNode faxNode = doc.DocumentElement.SelectSingleNode("FaxInfo");

                if (faxNode != null)
                {
                   // Fields are filled in order, so a missing element throws part way, leaving the
                   // ones before it set and the rest null.
                   _CalledNumber = faxNode["CalledNumber"].InnerText;
                   _CallingNumber = faxNode["CallingNumber"].InnerText;
                   _ConnectSpeed = faxNode["ConnectSpeed"].InnerText;
                   _ReceiveFile = faxNode["ReceiveFile"].InnerText;
                   _ConnectTime = faxNode["ConnectTime"].InnerText;
                   _PagesReceived = faxNode["PagesReceived"].InnerText;
                   _RemoteId = faxNode["RemoteId"].InnerText;
                   _ReferredId = faxNode["ReferredId"].InnerText;
                   _FaxResult = faxNode["FaxResult"].InnerText;
                }
            }
            catch (Exception expReadXML)
            {
                Console.WriteLine(expReadXML.Message);
                log.Info(expReadXML.Message);

            }

        }
    }
}
