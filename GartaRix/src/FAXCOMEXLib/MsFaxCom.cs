/*
 * Declares COM interop types for fax handling: a delegate raised when the server reports an added
 * incoming message, passing the server object and the message id as a BStr, and an interface whose
 * read-only properties and copy method are reached by dispatch id.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FAXCOMEXLib
{
  [TypeIdentifier("2bf34c1a-8cac-419f-8547-32fdf6505db8", "FAXCOMEXLib.IFaxServerNotify2_OnIncomingMessageAddedEventHandler")]
  public delegate void IFaxServerNotify2_OnIncomingMessageAddedEventHandler([In][MarshalAs(UnmanagedType.Interface)] FaxServer pFaxServer, [In][MarshalAs(UnmanagedType.BStr)] string bstrMessageId);

  /// <summary>
  /// ComImport with TypeIdentifier lets the runtime treat this local declaration as the same type
  /// as any other declaration carrying this GUID.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("7CAB88FA-2EF9-4851-B2F3-1D148FED8447")]
  public interface IFaxIncomingMessage
  {
    string Id
    {
      [DispId(1)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    int Pages
    {
      [DispId(2)]
      get;
    }

    DateTime TransmissionStart
    {
      [DispId(6)]
      get;
    }

    DateTime TransmissionEnd
    {
      [DispId(7)]
      get;
    }

    string CSID
    {
      [DispId(8)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    string TSID
    {
      [DispId(9)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    string CallerId
    {
      [DispId(10)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    string RoutingInformation
    {
      [DispId(11)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }

    /// <summary>
    /// Copies the message's TIFF image to the given path, passed as a BStr.
    /// </summary>
    [DispId(12)]
    void CopyTiff([In][MarshalAs(UnmanagedType.BStr)] string bstrTiffPath);
  }
}
