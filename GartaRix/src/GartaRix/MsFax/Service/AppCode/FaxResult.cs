/*
 * Lists outcome codes for fax operations: values 0 to 25 cover line, device, file and call
 * results, and a separate range from 100 holds request errors.
 */
namespace GartaRix.MsFax.Service.AppCode
{
  public enum FaxResult
  {
    Success = 0,
    Error = 1,
    InProgress = 2,
    LineBusy = 3,
    LineDead = 4,
    LineFailure = 5,
    NoDialTone = 6,
    NoAnswer = 7,
    InvalidOrMissingNumber = 8,
    InvalidOrMissingFile = 9,
    InvalidChannel = 10,
    UnexpectedDisconnect = 11,
    NoChannelsAvailable = 12,
    ChannelUnavailable = 13,
    NothingToCancel = 14,
    DeviceTimeout = 15,
    DeviceBusy = 16,
    NotFaxMachine = 17,
    IncompatibleFaxMachine = 18,
    FileError = 19,
    FileNotFound = 20,
    FileUnsupported = 21,
    CallCollision = 22,
    Cancelled = 23,
    CallBlocked = 24,
    DestinationBlackListed = 25,
    /// <summary>
    /// Numbering jumps from 25 to 100, so code converting integers must not assume the values are
    /// contiguous.
    /// </summary>
    Unauthorized = 100,
    InvalidParameter = 101,
    NotImplemented = 102,
    ItemNotFound = 103
  }
}
