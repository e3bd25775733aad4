/*
 * Stand-in for the SIM bank's serial control port, for running and testing here without hardware.
 * It speaks the line protocol KumaoSimBank uses: AT → OK; AT+POS? → one "+POS: <channel>,<slot>"
 * line per channel, then OK; AT+SWITCH=c,s, AT+NEXT=c (after the last slot comes slot 1) and
 * AT+RESET=c (back to slot 1) → OK, channel 0 standing for every channel. Each (channel, slot)
 * holds its own SIM; channel 2 slot 3 is empty. A switch only moves the bank: the modem on that
 * channel takes the new SIM when it restarts.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using static System.FormattableString;

namespace SimNest.Stubs;

public sealed class SimBankDevice : Device
{
    private static readonly Regex Change = new(@"^AT\+(SWITCH|NEXT|RESET)=(\d+)(?:,(\d+))?$", RegexOptions.CultureInvariant);

    private readonly StringBuilder _line = new();
    private readonly Sim?[,] _sims;
    /// <summary>Current slot of each channel, at index channel - 1.</summary>
    private readonly int[] _positions;

    internal SimBankDevice(DeviceBench bench, string com, string path, int channels, int slots)
        : base(bench, com, path)
    {
        Channels = channels;
        Slots = slots;
        _positions = Enumerable.Repeat(1, channels).ToArray();
        _sims = new Sim?[channels + 1, slots + 1];
        for (var c = 1; c <= channels; c++)
        {
            for (var s = 1; s <= slots; s++)
            {
                if (c == 2 && s == 3) continue;
                // Odd slots carry China Mobile cards (46000), even ones China Unicom (46001).
                _sims[c, s] = new Sim(
                    Invariant($"89860000{c}{s:D2}000000000"),
                    Invariant($"{(s % 2 == 1 ? "46000" : "46001")}{c}{s:D2}0000000"),
                    Invariant($"+861380000{c}0{c}{s}"),
                    s % 2 == 1 ? "CHINA MOBILE" : "CHN-UNICOM",
                    c == 1 && s == 1,
                    10m * c + s);
            }
        }
    }

    public int Channels { get; }

    public int Slots { get; }

    /// <summary>The SIM in a slot, or in the channel's current slot when none is named; null for an empty slot.</summary>
    public Sim? SimAt(int channel, int? slot = null)
    {
        lock (Bench.Gate) return _sims[channel, slot ?? _positions[channel - 1]];
    }

    protected override void Handle(byte[] data)
    {
        foreach (var b in data)
        {
            if (b != '\r' && b != '\n')
            {
                _line.Append((char)b);
                continue;
            }

            var command = _line.ToString().Trim().ToUpperInvariant();
            _line.Clear();
            if (command.Length > 0) Execute(command);
        }
    }

    private void Execute(string command)
    {
        if (command == "AT")
        {
            Line("OK");
            return;
        }

        if (command == "AT+POS?")
        {
            for (var c = 1; c <= Channels; c++) Line(Invariant($"+POS: {c},{_positions[c - 1]}"));
            Line("OK");
            return;
        }

        var m = Change.Match(command);
        var verb = m.Groups[1].Value;
        var channel = m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : -1;
        var slot = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        if (channel < 0 || channel > Channels || (verb == "SWITCH") != m.Groups[3].Success || (verb == "SWITCH" && (slot < 1 || slot > Slots)))
        {
            Line("ERROR");
            return;
        }

        for (var c = 1; c <= Channels; c++)
        {
            if (channel != 0 && channel != c) continue;
            _positions[c - 1] = verb == "SWITCH" ? slot : verb == "NEXT" ? _positions[c - 1] % Slots + 1 : 1;
        }

        Line("OK");
    }
}
