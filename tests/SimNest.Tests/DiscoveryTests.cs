/*
 * Discovery rules: a port is kept when it has a COM name, is not excluded (exclusions normalised,
 * any case) and its descriptive text contains a filter (any case); kept ports are ordered by port
 * number and capped at MaxPorts. Driven through FakeFactory, a minimal ISerialPortFactory here.
 */
using SimNest.Core.Providers.SerialAt;
using SimNest.Core.Serial;
using Xunit;

namespace SimNest.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task KeepsFilteredUnexcludedPortsInNumericOrder()
    {
        var factory = new FakeFactory(
            new SerialPortInfo { Name = "COM12", FriendlyName = "USB-SERIAL CH340 (COM12)" },
            new SerialPortInfo { Name = "COM33", FriendlyName = "USB-SERIAL CH340 (COM33)" },
            new SerialPortInfo { Name = "COM4", Manufacturer = "(Standard port types)", FriendlyName = "Communications Port (COM4)" },
            new SerialPortInfo { Name = "/dev/ttyUSB5", PnpId = @"USB\VID_1A86&PID_7523\WCH" },
            new SerialPortInfo { Name = "COM7", Manufacturer = "wch.cn" },
            new SerialPortInfo { Name = "", FriendlyName = "CH340" },
            new SerialPortInfo { Name = "COM3", Manufacturer = "WCH.CN" });
        var options = new SerialAtOptions { PortFilter = new[] { "ch34", "wch" }, ExcludePorts = new[] { "com33", " 7 " } };

        var ports = await Discovery.DiscoverAsync(factory, options, CancellationToken.None);

        Assert.Equal(new[] { "COM3", "COM5", "COM12" }, ports.Select(p => p.Com));
        Assert.Equal(new int?[] { 3, 5, 12 }, ports.Select(p => p.Index));
        Assert.Equal("/dev/ttyUSB5", ports[1].Path);
    }

    [Fact]
    public async Task NoFilterKeepsEveryPortAndTheCapKeepsTheLowest()
    {
        var factory = new FakeFactory(
            new SerialPortInfo { Name = "COM10" },
            new SerialPortInfo { Name = "COM2" },
            new SerialPortInfo { Name = "COM1" });
        var options = new SerialAtOptions { PortFilter = Array.Empty<string>(), ExcludePorts = Array.Empty<string>(), MaxPorts = 2 };

        var ports = await Discovery.DiscoverAsync(factory, options, CancellationToken.None);

        Assert.Equal(new[] { "COM1", "COM2" }, ports.Select(p => p.Com));
    }

    /// <summary>Minimal ISerialPortFactory: lists the given ports; creating a port is not needed here.</summary>
    private sealed class FakeFactory(params SerialPortInfo[] ports) : ISerialPortFactory
    {
        public Task<IReadOnlyList<SerialPortInfo>> ListAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<SerialPortInfo>>(ports);
        public ISerialPort Create(string name, int baudRate) => throw new NotSupportedException();
    }
}
