// Stand-in for the Windows Fax Service (FAXCOMEXLib), a Windows host that this platform lacks.
// A TIFF that appears in the incoming folder (appSettings "FaxIncomingFolder", relative to the
// application's base directory) is one incoming message; its file name is the caller's id.
namespace FAXCOMEXLib
{
  using System;
  using System.Collections.Generic;
  using System.Configuration;
  using System.Drawing;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Threading;

  public enum FAX_SERVER_EVENTS_TYPE_ENUM
  {
    fsetIN_ARCHIVE
  }

  public class FaxServer
  {
    private readonly Dictionary<string, FaxIncomingMessage> _messages = new Dictionary<string, FaxIncomingMessage>();
    private string _folder;
    private Timer _timer;

    public event IFaxServerNotify2_OnIncomingMessageAddedEventHandler OnIncomingMessageAdded;

    public FaxFolders Folders { get; private set; }

    public void Connect(string bstrServerName)
    {
      // Unlike the real FaxServer.Connect, which connects to the fax service of the named machine,
      // this stub ignores the name and watches a folder.
      _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["FaxIncomingFolder"] ?? "incoming");
      Directory.CreateDirectory(Path.Combine(_folder, "archive"));
      Folders = new FaxFolders { IncomingArchive = new FaxIncomingArchive { Server = this } };
    }

    public void ListenToServerEvents(FAX_SERVER_EVENTS_TYPE_ENUM eventTypes)
    {
      // The event types are ignored here and a 500 ms timer scans the folder; the real call
      // subscribes to the given types.
      _timer = new Timer(state => Poll(), null, 0, 500);
    }

    public void Disconnect()
    {
      if (_timer != null) _timer.Dispose();
      _timer = null;
    }

    internal FaxIncomingMessage GetMessage(string id)
    {
      lock (_messages) return _messages[id];
    }

    /// <summary>
    /// Takes each TIFF that has not changed for a second into the folder's archive, as a message.
    /// </summary>
    private void Poll()
    {
      if (!Monitor.TryEnter(_messages)) return;
      try
      {
        foreach (string file in Directory.GetFiles(_folder, "*.tif"))
        {
          if (File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddSeconds(-1)) continue;

          FaxIncomingMessage message = new FaxIncomingMessage();
          message.Id = DateTime.UtcNow.Ticks.ToString("x") + _messages.Count;
          message.CallerId = Path.GetFileNameWithoutExtension(file);
          message.TransmissionStart = File.GetCreationTime(file);
          message.TransmissionEnd = File.GetLastWriteTime(file);
          message.File = Path.Combine(_folder, "archive", message.Id + ".tif");
          File.Move(file, message.File);
          using (Image image = Image.FromFile(message.File))
            message.Pages = image.GetFrameCount(FrameDimension.Page);
          _messages[message.Id] = message;

          IFaxServerNotify2_OnIncomingMessageAddedEventHandler handler = OnIncomingMessageAdded;
          if (handler != null) handler(this, message.Id);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("fax server stand-in: " + ex.Message);
      }
      finally
      {
        Monitor.Exit(_messages);
      }
    }
  }

  public class FaxFolders
  {
    public FaxIncomingArchive IncomingArchive { get; internal set; }
  }

  public class FaxIncomingArchive
  {
    internal FaxServer Server;

    public IFaxIncomingMessage GetMessage(string bstrMessageId)
    {
      return Server.GetMessage(bstrMessageId);
    }
  }

  public class FaxIncomingMessage : IFaxIncomingMessage
  {
    internal string File;

    public string Id { get; internal set; }
    public int Pages { get; internal set; }
    public DateTime TransmissionStart { get; internal set; }
    public DateTime TransmissionEnd { get; internal set; }
    /// <summary>
    /// CSID and RoutingInformation are fixed empty strings here, unlike the real message's received
    /// values.
    /// </summary>
    public string CSID { get { return ""; } }
    public string TSID { get { return CallerId; } }
    public string CallerId { get; internal set; }
    public string RoutingInformation { get { return ""; } }

    public void CopyTiff(string bstrTiffPath)
    {
      System.IO.File.Copy(File, bstrTiffPath, true);
    }
  }
}
