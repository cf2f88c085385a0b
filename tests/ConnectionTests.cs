using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using GartaRix.Client;
using GartaRix.Enrollment;
using GartaRix.MsFax.Service.AppCode;
using Xunit;

// GartaRixConnection against the hosted fax web API of the stand-in server.
public class ConnectionTests : IDisposable
{
    readonly StandInServer.Server _server;
    readonly string _token, _tif = Path.Combine(Path.GetTempPath(), "connection-test.tif");
    readonly GartaRixConnection _con;

    public ConnectionTests()
    {
        _server = new StandInServer.Server(new Uri(new GartaRixConnection().ServiceAddress).Port, new[] { "T" }, new string[0]);
        _server.Start();
        // Each enrolment gives the device a new secret, so the token from this run is the only one
        // the server accepts for dev1.
        _token = new GartaRixClient().CreateDeviceEnrollment("T", new DeviceEnrollment { Id = "dev1", Profile = "p" }).DeviceToken;
        _con = new GartaRixConnection("dev1", _token);
        TestFiles.Tiff(_tif, 2);
    }

    public void Dispose() => _server.Stop();

    [Fact]
    public void SendFaxAndFollowItsStatus()
    {
        Assert.Equal(2, GartaRixConnection.GetPageCount(_tif));
        FaxStatus a = _con.SendFax("5551234", _tif, "L1", "5550000", "tag");
        FaxStatus b = _con.SendFax("5551235", _tif, null, null, null);
        Assert.Equal(FaxResult.InProgress, a.Result);
        // Two pages at 300 ms each keep both faxes in progress for about 600 ms, so both still
        // count as pending, and the first is reported as Sending with no pages delivered.
        Assert.Equal(2, _con.GetPendingFaxes());
        FaxStatus one = _con.GetFaxStatus(a.JobId);
        Assert.Equal(FaxResult.InProgress, one.Result);
        Assert.Equal(FaxState.Sending, one.State);
        Assert.Equal(0, one.PagesDelivered);

        List<FaxStatus> both = null;
        // Polls every 100 ms, at most 50 times, until neither fax is in progress; the statuses
        // come back in the order of the ids asked for.
        for (int i = 0; i < 50 && (both == null || both.Any(s => s.Result == FaxResult.InProgress)); i++)
        {
            Thread.Sleep(100);
            both = _con.GetFaxStatus(new List<Guid> { a.JobId, b.JobId });
        }
        Assert.Equal(new[] { a.JobId, b.JobId }, both.Select(s => s.JobId));
        Assert.All(both, s =>
        {
            Assert.Equal(FaxResult.Success, s.Result);
            Assert.Equal(FaxState.Idle, s.State);
            Assert.Equal(2, s.PagesDelivered);
            Assert.NotEqual(DateTime.MinValue, s.CompletedOn);
        });
        Assert.Equal("5551234", _con.GetFaxStatus(a.JobId).RemoteId);
        Assert.Equal(0, _con.GetPendingFaxes());
    }

    [Fact]
    public void PostedFaxGoesThroughTheInbox()
    {
        FaxStatus p = _con.PostReceivedFax("5550001", "5550002", "9600", "12", _tif, "2", "REMOTE ID", null);
        Assert.Equal(FaxResult.Success, p.Result);
        Assert.Equal(1, _con.GetUnreadFaxCount());
        FaxReceive l = Assert.Single(_con.GetUnreadFaxList());
        Assert.Equal(p.JobId, l.JobId);
        Assert.Equal("5550001", l.CalledNumber);
        Assert.Equal("5550002", l.CallingNumber);
        Assert.Equal("REMOTE ID", l.RemoteId);
        Assert.Equal(2, l.PagesReceived);
        Assert.Equal(9600, l.ConnectSpeed);
        Assert.Equal(12, l.ConnectTime);
        // The unread list carries no image; only the request for a single fax returns FaxImage.
        Assert.Null(l.FaxImage);
        Assert.Equal(File.ReadAllBytes(_tif), _con.GetFax(p.JobId).FaxImage);
        _con.MarkFaxReceived(p.JobId);
        Assert.Equal(0, _con.GetUnreadFaxCount());
        Assert.Empty(_con.GetUnreadFaxList());
    }

    [Fact]
    public void AccountStatus() => Assert.Equal("Active", _con.GetAccountStatus());

    [Fact]
    public void RefusedCredentials()
    {
        foreach (GartaRixConnection bad in new[] { new GartaRixConnection("dev1", "wrong"), new GartaRixConnection() })
        {
            Assert.Equal(FaxResult.Error, bad.SendFax("5551234", _tif, null, null, null).Result);
            Assert.Null(bad.GetFaxStatus(Guid.NewGuid()));
            Assert.Empty(bad.GetUnreadFaxList());
            Assert.Null(bad.GetAccountStatus());
        }
        // The refused sends, under either credential, never reached dev1's outbox.
        Assert.Equal(0, _con.GetPendingFaxes());
    }

    [Fact]
    public void UnknownIdAndMissingFile()
    {
        Guid g = Guid.NewGuid();
        FaxStatus s = _con.GetFaxStatus(g);
        Assert.Equal(FaxResult.ItemNotFound, s.Result);
        Assert.Equal(g, s.JobId);
        Assert.Equal(FaxResult.ItemNotFound, Assert.Single(_con.GetFaxStatus(new List<Guid> { g })).Result);
        Assert.Null(_con.GetFax(g));

        // A new connection, so StatusCode reflects only the two calls on a missing file.
        GartaRixConnection fresh = new GartaRixConnection("dev1", _token);
        string missing = Path.Combine(Path.GetTempPath(), "no-such-fax.tif");
        Assert.Equal(FaxResult.InvalidOrMissingFile, fresh.SendFax("5551234", missing, null, null, null).Result);
        Assert.Equal(FaxResult.InvalidOrMissingFile, fresh.PostReceivedFax("1", "2", "0", "0", missing, "1", "R", null).Result);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, fresh.StatusCode);
    }
}
