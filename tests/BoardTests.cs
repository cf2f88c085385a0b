/*
 * Drives FaxDriver in its Brooktrout and Eicon board modes, with the channels set up by
 * FaxBoard.config in the test's base directory. Sending on channel 0 to the number of channel 2
 * makes channel 2 answer and receive that fax, so one test checks the send callback, the receive
 * callback and the status changes of both channels. Open wires the log, send and receive callbacks
 * into fields the assertions read. Job writes a two-page TIFF plus a FaxJob in unmanaged memory
 * that the caller frees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;
using WelsaRix.FaxServer;
using Xunit;

public class BoardTests
{
    static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaxBoard.config");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own new temporary directory,
    /// which is passed to Start and receives the test's TIFF.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
    readonly List<string> log = new(), states = new();
    readonly ManualResetEvent sent = new(false);
    int txChannel = -1, rxChannel = -1;
    FaxJob sentJob;
    WelsaRix.Common.FaxReceive received;
    /// <summary>
    /// Every delegate given to the driver is also held in a field, so it stays reachable for as
    /// long as the driver may still call it.
    /// </summary>
    LogCallback logCb;
    SendCallback sendCb;
    ReceiveCallback rxCb;
    StatusCallback statusCb;

    FaxDriver Open(FaxDriverType type)
    {
        var d = new FaxDriver(type);
        d.SetLogCallback(logCb = (l, m) => log.Add(l + " " + m));
        d.SetSendCallback(sendCb = (c, p) => { txChannel = c; sentJob = Marshal.PtrToStructure<FaxJob>(p); sent.Set(); });
        d.SetReceiveCallback(rxCb = (c, r) => { rxChannel = c; received = r; });
        return d;
    }

    /// <summary>
    /// Two TIFF directories, each holding one 8-pixel row, make a two-page file; 'wb' has LibTiff
    /// write it big-endian, and 'w' writes it in the machine's byte order. The FaxJob lives in
    /// AllocHGlobal memory that the caller frees.
    /// </summary>
    IntPtr Job(string number, string mode)
    {
        string f = Path.Combine(dir, "out.tif");
        using (var t = Tiff.Open(f, mode))
            for (int p = 0; p < 2; p++)
            {
                t.SetField(TiffTag.IMAGEWIDTH, 8);
                t.SetField(TiffTag.IMAGELENGTH, 1);
                t.WriteScanline(new byte[1], 0);
                t.WriteDirectory();
            }
        var job = Marshal.AllocHGlobal(Marshal.SizeOf<FaxJob>());
        Marshal.StructureToPtr(new FaxJob { Number = number, File = f }, job, false);
        return job;
    }

    [Theory, InlineData(FaxDriverType.Brooktrout, "w"), InlineData(FaxDriverType.Eicon, "wb")]
    public void SendsToItsOwnChannel(FaxDriverType type, string mode)
    {
        var d = Open(type);
        Assert.Equal(0, d.Start(Config, dir));
        var module = new FaxModule(d, 1);
        Assert.Equal(new[] { 4, 2, 1, 2 }, new[] { d.GetChannelCount(), d.GetModuleCount(), module.Module, module.Channels });
        Assert.Equal("Tcpip", d.GetServiceDependencies());
        var info = new ChannelInfo();
        // Entries read channel:state:active channels:utilization, where utilization is the share
        // of the four channels in use: one busy channel gives 25 and two give 50.
        statusCb = (c, s) => states.Add($"{c}:{s}:{d.GetActiveChannelCount()}:{d.GetDriverUtilization()}");
        for (int c = 0; c < 4; c++)
            d.SetChannelInfo(c, ref info, statusCb);
        Assert.Equal(new object[] { 0, 2, 1, FaxState.Idle, "5550102" }, new object[] { d.GetChannelInfo(2, ref info), info.Channel, info.Module, info.State, info.Number });
        var job = Job(info.Number, mode);
        // With 0 as the last argument the call returns InProgress, and the outcome comes through
        // the send callback, which is awaited for up to five seconds.
        Assert.Equal((int)FaxResult.InProgress, d.SendFax(0, job, 0));
        Assert.True(sent.WaitOne(5000));
        Marshal.FreeHGlobal(job);
        Assert.Equal(new[] { "0:Dialing:1:25", "2:Answering:2:50", "0:Sending:2:50", "2:Receiving:2:50", "2:Idle:1:25", "0:Idle:0:0" }, states);
        Assert.Equal(new object[] { 0, FaxResult.Success, 2, 2, "5550100", 2 }, new object[] { txChannel, sentJob.Result, sentJob.Pages, rxChannel, received.CallingNumber, received.Pages });
        using (var t = Tiff.Open(received.File, "r"))
            Assert.Equal(2, t.NumberOfDirectories());
        Assert.Contains("Info Channel 2 received 2 pages from 5550100: " + received.File, log);
        Assert.Equal(new[] { 0, 0 }, new[] { d.Stop(), d.GetChannelCount() });
    }

    [Fact]
    public void MissingConfigFailsStart()
    {
        var d = Open(FaxDriverType.Brooktrout);
        string f = Path.Combine(dir, "x.config");
        Assert.Equal((int)FaxResult.FileNotFound, d.Start(f, dir));
        Assert.StartsWith("Error Start: no config file", log[0]);
        File.WriteAllText(f, "modules=1\n");
        Assert.Equal((int)FaxResult.InvalidParameter, d.Start(f, dir));
        Assert.Equal(0, d.GetChannelCount());
    }

    [Fact]
    public void BadChannelOrModuleGivesError()
    {
        var d = Open(FaxDriverType.Eicon);
        d.Start(Config, dir);
        var info = new ChannelInfo();
        var module = new ModuleInfo();
        // InvalidChannel, NothingToCancel, InvalidParameter
        Assert.Equal(new[] { 10, 10, 10, 14, 101 }, new[] { d.SendFax(4, IntPtr.Zero, 1), d.GetChannelInfo(-1, ref info), d.CancelFax(9), d.CancelFax(0), d.GetModuleInfo(2, ref module) });
        d.Stop();
    }

    [Fact]
    public void SuspendHoldsBrooktroutNotEicon()
    {
        var job = Job("5550101", "w");
        var b = Open(FaxDriverType.Brooktrout);
        b.Start(Config, dir);
        b.Suspend();
        // A suspended Brooktrout driver refuses sends until Resume, while the Eicon driver below
        // still accepts one.
        Assert.Equal((int)FaxResult.ChannelUnavailable, b.SendFax(0, job, 1));
        b.Resume();
        Assert.Equal(0, b.SendFax(0, job, 1));
        b.Stop();
        var e = Open(FaxDriverType.Eicon);
        e.Start(Config, dir);
        e.Suspend();
        Assert.Equal(0, e.SendFax(0, job, 1));
        e.Stop();
        Marshal.FreeHGlobal(job);
    }
}
