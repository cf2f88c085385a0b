/*
 * Enumerates the stages of a fax call, with Idle as the zero default.
 */
namespace GartaRix.MsFax.Service.AppCode
{
  public enum FaxState
  {
    Idle = 0,
    Initializing = 1,
    Dialing = 2,
    Answering = 3,
    Negotiating = 4,
    Sending = 5,
    Receiving = 6,
    Cancelling = 7,
    Disconnecting = 8
  }
}
