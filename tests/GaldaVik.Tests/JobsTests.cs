/*
 * Runs the library's device jobs end to end against a MuxServer on a free loopback port that holds
 * two devices, one supervised and one not. The constructor builds the server and points the
 * address setting at it, so every job in a test reaches this server. Tests call the entry points
 * on Main and MuxCommands, then check the results and the state the server keeps on its Device
 * objects. Dispose shuts the server after each test.
 */
using System.Net;
using System.Text;
using Certify.Auth.Utils;
using UsbMux;
using Xunit;

namespace GaldaVik.Tests;

/// <summary>
/// The library's jobs, called as the kiosk calls them, against the multiplexer stand-in started
/// in-process. The stand-in's address is a process-wide setting, so these run one at a time.
/// </summary>
[Collection("multiplexer")]
public class JobsTests : IDisposable
{
    private const string Supervised = "00008101-000A1C2E3F04001E";
    private const string Unsupervised = "00008110-0011223344556677";
    private readonly MuxServer mux;
    /// <summary>
    /// The same identity the server is given, so the jobs and the server agree on the supervisor.
    /// </summary>
    private readonly string thumbprint = Supervisor.Identity().Thumbprint;

    public JobsTests()
    {
        var devices = new List<Device>
        {
            new() { SerialNumber = Supervised, BatteryLevel = 87, Supervised = true },
            new() { SerialNumber = Unsupervised, BatteryLevel = 100 }
        };
        // Port 0 lets the system pick a free port, and mux.Port reads back the port it chose.
        mux = new MuxServer(devices, Supervisor.Identity(), new IPEndPoint(IPAddress.Loopback, 0));
        // The jobs take the address from this setting, so it must be set before any job runs.
        Environment.SetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS", $"127.0.0.1:{mux.Port}");
    }

    public void Dispose() => mux.Dispose();

    [Fact]
    public void LaunchOnDeviceInsertPairsAndBringsTheAppToTheFront()
    {
        // Counting the log before the call lets the Skip below check only the entries this launch
        // adds.
        var transactions = DamServerApi.Instance.Transactions.Count;

        // The serial is passed without its dash, so the job has to restore the dash itself.
        Assert.True(Main.LaunchOnDeviceInsert(Supervised.Replace("-", ""), thumbprint, "com.example.app", 60, 0));

        // Index 0 is the supervised device, because it is listed first in the constructor.
        var device = mux.Devices[0];
        Assert.Equal("com.example.app", device.FrontApp);
        Assert.Empty(device.Profiles);
        Assert.Single(device.PairedHosts);
        var codes = DamServerApi.Instance.Transactions.Skip(transactions).Select(t => t.Code).ToList();
        Assert.Contains(275, codes);
        Assert.Contains(276, codes);
    }

    [Fact]
    public void LaunchOnDeviceInsertWithoutBundleIdDoesNothing()
    {
        Assert.False(Main.LaunchOnDeviceInsert(Supervised, thumbprint, "", 60, 0));
        Assert.Null(mux.Devices[0].FrontApp);
    }

    [Fact]
    public void GetBatteryCapacityReadsTheLevel()
    {
        Assert.Equal("87", Main.GetBatteryCapacity(Supervised, thumbprint));

        // a pair record kept with a UTF-8 byte-order mark
        mux.Devices[0].PairRecord = [.. Encoding.UTF8.GetPreamble(), .. mux.Devices[0].PairRecord];
        Assert.Equal("87", Main.GetBatteryCapacity(Supervised, thumbprint));
    }

    [Fact]
    public void ADeviceThatForgotThisHostIsPairedAgain()
    {
        Assert.Equal("87", Main.GetBatteryCapacity(Supervised, thumbprint));
        // The device now forgets this host, so the second read succeeds only if the job pairs
        // again, which the single paired host confirms.
        mux.Devices[0].PairedHosts.Clear();

        Assert.Equal("87", Main.GetBatteryCapacity(Supervised, thumbprint));
        Assert.Single(mux.Devices[0].PairedHosts);
    }

    [Fact]
    public void GetAllBatteryLevelListsEveryDevice()
    {
        var levels = Main.GetAllBatteryLevel(thumbprint);

        Assert.Equal(87, levels[Supervised]);
        Assert.Equal(100, levels[Unsupervised]);
    }

    [Fact]
    public void GetDeviceOfAnUnlistedSerialIsNull()
    {
        Assert.Null(MuxCommands.GetDevice("00000000-0000000000000000"));
        // The unsupervised device is listed second and is expected to get ID 2.
        Assert.Equal(2, MuxCommands.GetDevice(Unsupervised).DeviceID);
    }
}
