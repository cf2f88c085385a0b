using System;
using System.IO;
using System.Net;
using System.Text;
using GartaRix.Client;
using GartaRix.Enrollment;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;
using WelsaRix.FaxServer;
using Xunit;
using FaxReceive = WelsaRix.Common.FaxReceive;

/// <summary>
/// FaxDriver over the GartaRix and FaxBack drivers, as the example joins them, against the
/// stand-in server.
/// </summary>
public class DriverTests : IDisposable
{
    private const string FaxBackAddress = "http://127.0.0.1:8731/faxback";
    private readonly StandInServer.Server _server = new StandInServer.Server(8731, new[] { "T" }, new[] { "acme/fax:secret" });
    private readonly string _servicePath = Path.Combine(TestFiles.BaseDirectory, "received");
    /// <summary>
    /// Five hex digits of a new GUID, so each test enrols its own device and sees only its own
    /// faxes.
    /// </summary>
    private readonly string _device = "ACME.DRIVER" + Guid.NewGuid().ToString("N").Substring(0, 5);
    private string _deviceToken;

    public DriverTests()
    {
        TestFiles.DeleteDirectory("received");
        Directory.CreateDirectory(_servicePath);
        _server.Start();
        _deviceToken = new GartaRixClient().CreateDeviceEnrollment("T", new DeviceEnrollment { Id = _device, Profile = "sales" }).DeviceToken;
    }

    public void Dispose()
    {
        _server.Stop();
    }

    private int Start(FaxDriver driver, string password = null)
    {
        // GartaRix starts from the device name and token, and FaxBack from the service address,
        // account, user and password; a given password replaces the correct one, as
        // RulesOfTheServiceDrivers does with "wrong".
        return driver.FaxDriverType == FaxDriverType.GartaRix
            ? driver.Start(null, "device", _device, password ?? _deviceToken)
            : driver.Start(FaxBackAddress, "acme", "fax", password ?? "secret");
    }

    /// <summary>
    /// A fax reaches the service's inbox from outside.
    /// </summary>
    private void PostToService(FaxDriverType type, string fax)
    {
        if (type == FaxDriverType.GartaRix)
        {
            new GartaRixConnection(_device, _deviceToken).PostReceivedFax("5550100", "5559999", "14400", "30", fax, "2", "REMOTE", null);
            return;
        }
        using (WebClient client = new WebClient())
        {
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("acme/fax:secret"));
            client.UploadData(FaxBackAddress + "/inbox?caller=5559999&pages=2", File.ReadAllBytes(fax));
        }
    }

    [Theory]
    [InlineData(FaxDriverType.GartaRix)]
    [InlineData(FaxDriverType.FaxBack)]
    public void SendsAndReceivesThroughTheService(FaxDriverType type)
    {
        FaxDriver driver = new FaxDriver(type);
        FaxJob sent = null;
        FaxReceive received = null;
        int receivedOn = -1;
        driver.ServicePath = _servicePath;
        driver.SendEvent = (channel, job) => sent = job;
        driver.ReceiveEvent = (channel, fax) => { receivedOn = channel; received = fax; };
        Assert.Equal(0, Start(driver));
        Assert.Equal(4, driver.GetChannelCount());
        Assert.Equal(4, new FaxModule(driver, 0).Channels);

        FaxJob faxJob = new FaxJob { Number = "5550123", File = TestFiles.Tiff(Path.Combine(_servicePath, "out.tif"), 2) };
        ChannelInfo info = new ChannelInfo();
        FaxState state = FaxState.Idle;
        // The status callback skips Idle, so state keeps the last busy state the channel reached.
        Assert.Equal(0, driver.SetChannelInfo(1, ref info, (channel, s) => { if (s != FaxState.Idle) state = s; }));
        Assert.Equal(FaxResult.Success, driver.SendFax(1, ref faxJob, true));
        Assert.Equal(FaxState.Sending, state);
        Assert.Equal(2, faxJob.Pages);
        TestFiles.WaitFor(() => sent != null);
        Assert.Same(faxJob, sent);
        Assert.Equal(0, driver.GetActiveChannelCount());

        PostToService(type, faxJob.File);
        TestFiles.WaitFor(() => received != null);
        Assert.Equal("5559999", received.CallingNumber);
        Assert.Equal(2, received.Pages);
        Assert.Equal(File.ReadAllBytes(faxJob.File), File.ReadAllBytes(received.File));
        Assert.Equal(0, driver.Stop());
    }

    [Fact]
    public void UnknownDriverTypesAndNativeOnlyCallsThrow()
    {
        Assert.Throws<ArgumentException>(() => new FaxDriver((FaxDriverType)99));
        FaxDriver driver = new FaxDriver(FaxDriverType.GartaRix);
        // These are the board-driver calls from BoardTests; a service driver rejects them with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => driver.Start("board.conf", _servicePath));
        Assert.Throws<ArgumentException>(() => driver.SetLogCallback((level, text) => { }));
        Assert.Throws<ArgumentException>(() => driver.SendFax(0, IntPtr.Zero, 1));
    }

    [Theory]
    [InlineData(FaxDriverType.GartaRix)]
    [InlineData(FaxDriverType.FaxBack)]
    public void RulesOfTheServiceDrivers(FaxDriverType type)
    {
        Assert.NotEqual(0, Start(new FaxDriver(type), "wrong"));

        FaxDriver driver = new FaxDriver(type);
        Assert.Equal(0, Start(driver));
        FaxJob missing = new FaxJob { Number = "5550123", File = Path.Combine(_servicePath, "missing.tif") };
        Assert.Equal(FaxResult.InvalidOrMissingFile, driver.SendFax(0, ref missing, true));
        // Channel 0 exists but has no fax to cancel; channel 4 lies past the four channels 0 to 3.
        Assert.Equal((int)FaxResult.NothingToCancel, driver.CancelFax(0));
        Assert.Equal((int)FaxResult.InvalidChannel, driver.CancelFax(4));
        driver.Stop();
    }
}
