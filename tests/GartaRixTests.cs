/*
 * Tests device enrollment and the fax service against a local server on port 8731 that is given
 * the enrollment token "T". Each test starts from a fresh copy of the stub config and from empty
 * xfax and incoming folders, and the server is stopped on dispose. Enroll drives Enrollment.Create
 * while a timer closes the message form it shows and captures the form's text. Receive runs the
 * service executable under mono in console mode and drops TIFFs into incoming. The tests then
 * count the files in xfax and xfax/archive and check the server's unread fax list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GartaRix.Common;
using GartaRix.Config;
using GartaRix.MsFax.Service.AppCode;
using Xunit;

/// <summary>
/// Enrollment through the configuration tool, and the MsFax service forwarding received faxes,
/// against the stand-in server started with the enrollment token "T".
/// </summary>
public class GartaRixTests : IDisposable
{
    private static readonly string ConfigPath = Path.Combine(TestFiles.BaseDirectory, "GartaRix.config");
    /// <summary>
    /// The server listens on port 8731, with "T" as the only entry in its first list and an empty
    /// second list.
    /// </summary>
    private readonly StandInServer.Server _server = new StandInServer.Server(8731, new[] { "T" }, new string[0]);

    public GartaRixTests()
    {
        // Overwriting the config means no test sees credentials that an earlier test enrolled, and
        // RefusalsWriteNothing compares against these stub contents.
        File.Copy(Path.Combine(TestFiles.BaseDirectory, "../../stubs/GartaRix.config"), ConfigPath, true);
        // Files() counts are asserted exactly, so files left over from a previous service run
        // would break them.
        TestFiles.DeleteDirectory("xfax");
        TestFiles.DeleteDirectory("incoming");
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
    }

    /// <summary>
    /// Runs Enrollment.Create, closing the message box it shows and returning its text.
    /// </summary>
    public static bool Enroll(string prefix, string profile, string token, out string message)
    {
        string shown = null;
        // A Windows Forms timer ticks through this thread's message loop, so the handler runs only
        // while Enrollment.Create has a form open and is pumping messages.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                // ToList copies OpenForms before Close changes it; if several forms are open, the
                // text of the last one read is kept.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    shown = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    form.Close();
                }
            };
            timer.Start();
            bool enrolled = Enrollment.Create(prefix, profile, token);
            // Stays null when no form was open during Create.
            message = shown;
            return enrolled;
        }
    }

    private static GartaRixConfiguration LoadConfig()
    {
        GartaRixConfiguration config = new GartaRixConfiguration();
        // Load(null) must succeed, so a config that cannot be read fails here rather than in later
        // property checks.
        Assert.True(config.Load(null));
        return config;
    }

    [Fact]
    public void EnrollsTheDeviceAndSavesItsCredentials()
    {
        string message;
        Assert.True(Enroll("acme", "sales", "T", out message));

        GartaRixConfiguration config = LoadConfig();
        Assert.Equal("device", config.Service.Account);
        // The prefix was given as "acme", so this checks that the user is the upper-cased prefix,
        // a dot, and 16 capital letters or digits, for example ACME.0A1B2C3D4E5F6G7H.
        Assert.Matches(@"^ACME\.[A-Z0-9]{16}$", config.Service.User);
        Assert.Equal("Device " + config.Service.User + " was enrolled successfully.", message);
        Assert.Equal(1, config.Telephony.Ports);
        // A non-null account status shows that the server accepts the saved user and password.
        Assert.NotNull(new GartaRixConnection(config.Service.User, config.Service.Password).GetAccountStatus());
    }

    /// <summary>
    /// A null prefix and an empty profile give the same message; "REFUSED" is a token the server
    /// was not given.
    /// </summary>
    [Theory]
    [InlineData(null, "sales", "T", "Invalid or missing prefix/profile information.")]
    [InlineData("ACME", "", "T", "Invalid or missing prefix/profile information.")]
    [InlineData("ACME", "sales", "", "Invalid enrollment token")]
    [InlineData("ACME", "sales", "REFUSED", "The enrollment token provided could not be processed.")]
    public void RefusalsWriteNothing(string prefix, string profile, string token, string expected)
    {
        string before = File.ReadAllText(ConfigPath);
        string message;
        Assert.False(Enroll(prefix, profile, token, out message));
        Assert.Equal(expected, message);
        // An exact text comparison shows that a refused enrollment left the config untouched, not
        // even partly rewritten.
        Assert.Equal(before, File.ReadAllText(ConfigPath));
    }

    private static string[] Files(string folder)
    {
        string path = Path.Combine(TestFiles.BaseDirectory, folder);
        // A missing folder gives an empty array, so counts work before the service creates it;
        // sorting keeps index checks stable.
        return Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];
    }

    /// <summary>
    /// Starts the service in console mode, drops a fax for each caller into the incoming folder and
    /// waits until done holds or the wait ends; then Enter stops the service. The program runs in its
    /// own process, as it is started.
    /// </summary>
    private static void Receive(Func<bool> done, params string[] callers)
    {
        // The working directory is the test output folder, where the copied config and the xfax
        // and incoming folders are.
        ProcessStartInfo start = new ProcessStartInfo("mono", "GartaRix.MsFax.Service.exe /console");
        start.WorkingDirectory = TestFiles.BaseDirectory;
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        using (Process service = Process.Start(start))
        {
            foreach (string caller in callers)
            {
                string incoming = Path.Combine(TestFiles.BaseDirectory, "incoming");
                Directory.CreateDirectory(incoming);
                // Each file is written as .tmp and renamed, so it appears under its .tif name only
                // once complete.
                TestFiles.Tiff(Path.Combine(incoming, caller + ".tmp"), 2);
                File.Move(Path.Combine(incoming, caller + ".tmp"), Path.Combine(incoming, caller + ".tif"));
            }
            // WaitFor gives up after 20 seconds without failing; the assertions that follow report
            // the failure.
            TestFiles.WaitFor(done);
            // A blank line on standard input stops the console service; it must exit within 10
            // seconds.
            service.StandardInput.WriteLine();
            Assert.True(service.WaitForExit(10000));
        }
    }

    [Fact]
    public void ForwardsAReceivedFaxAndArchivesIt()
    {
        string message;
        Assert.True(Enroll("ACME", "sales", "T", out message));
        // One received fax ends as two archive files, the image and its .xml.
        Receive(() => Files("xfax/archive").Length == 2, "5551234");

        string[] archived = Files("xfax/archive");
        Assert.Equal(2, archived.Length);
        // Sorting puts "x.tif" before "x.tif.xml", because a prefix sorts first.
        Assert.Equal(archived[0] + ".xml", archived[1]);
        Assert.Empty(Files("xfax"));

        GartaRixConfiguration config = LoadConfig();
        FaxReceive fax = new GartaRixConnection(config.Service.User, config.Service.Password).GetUnreadFaxList().Single();
        Assert.Equal(2, fax.PagesReceived);
        Assert.Equal("5551234", fax.CallingNumber);
        Assert.Equal("5551234", fax.RemoteId);
    }

    [Fact]
    public void NeverPostsAQueuedFaxWithAnotherFaxsData()
    {
        string message;
        Assert.True(Enroll("ACME", "sales", "T", out message));
        Directory.CreateDirectory(Path.Combine(TestFiles.BaseDirectory, "xfax"));
        // This TIFF is already in xfax before the service starts; it must still be there at the
        // end and never be archived.
        TestFiles.Tiff(Path.Combine(TestFiles.BaseDirectory, "xfax", "queued.tif"), 1);
        Receive(() =>
        {
            if (Files("xfax/archive").Length < 4) return false;
            // Four archive files means two files for each of the two callers.
            System.Threading.Thread.Sleep(1000); // the service finishes the queue it is working through
            return true;
        }, "5551234", "5555678");
        Assert.Equal(new[] { "queued.tif" }, Files("xfax"));
        Assert.Equal(4, Files("xfax/archive").Length);

        GartaRixConfiguration config = LoadConfig();
        var faxes = new GartaRixConnection(config.Service.User, config.Service.Password).GetUnreadFaxList();
        // Only the two callers' numbers reach the server, so no fax is posted with the queued
        // file's data.
        Assert.Equal(new[] { "5551234", "5555678" }, faxes.Select(f => f.CallingNumber).OrderBy(n => n));
    }

    [Fact]
    public void KeepsRefusedFaxesQueuedUntilTheCredentialsAreGood()
    {
        GartaRixConfiguration config = LoadConfig();
        // Credentials the server never enrolled, so the server refuses every upload.
        config.Service.User = "ACME.NOTENROLLED";
        config.Service.Password = "secret";
        config.Save(null);

        Receive(() => Files("xfax").Length == 2, "5550000");
        // Waits a further second and checks again that the refused fax is still queued and nothing
        // was archived.
        System.Threading.Thread.Sleep(1000);
        Assert.Equal(2, Files("xfax").Length);
        Assert.Empty(Files("xfax/archive"));

        string message;
        Assert.True(Enroll("ACME", "sales", "T", out message));
        // With no callers, this run only drains the queue left by the refused credentials.
        Receive(() => Files("xfax/archive").Length == 2);
        Assert.Equal(2, Files("xfax/archive").Length);
        Assert.Empty(Files("xfax"));
    }
}
