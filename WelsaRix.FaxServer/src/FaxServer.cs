/*
 * Declares the callback shapes for log messages, received faxes and send jobs, each received or
 * sent fax being tied to a channel number.
 */
using System;

using WelsaRix.Common;

namespace WelsaRix.FaxServer
{
    public delegate void LogCallback(string LogLevel, string LogMessage);

    public delegate void ReceiveCallback(int channel, FaxReceive faxReceive);

    public delegate void SendCallback(int channel, IntPtr faxJobPtr);
}
