/*
 * Stand-in for the modem rack and the SIM bank, for running and testing here without hardware.
 * DeviceBench holds two modems (COM101 fed by bank channel 1, COM102 by channel 2) and a SIM bank
 * (COM33) of two channels × four slots, each slot with its own SIM. It routes SMS between its
 * modems, takes incoming SMS and signal changes from outside (HTTP control calls or tests), records
 * what was sent, and offers an in-memory ISerialPortFactory over the same devices.
 */
using SimNest.Core.Pdu;
using SimNest.Core.Ports;
using SimNest.Core.Serial;

namespace SimNest.Stubs;

/// <summary>一台设备,按字节流收发 / one device as a byte stream: the host writes through Receive, the device answers through Output.</summary>
public abstract class Device
{
    protected Device(DeviceBench bench, string com, string path)
    {
        Bench = bench;
        Com = com;
        Path = path;
    }

    protected DeviceBench Bench { get; }

    public string Com { get; }

    /// <summary>The pty link the program opens, e.g. /dev/ttyUSB101.</summary>
    public string Path { get; }

    /// <summary>Bytes to the host; a transport subscribes while it carries the device.</summary>
    internal event Action<byte[]>? Output;

    /// <summary>Bytes from the host.</summary>
    internal void Receive(byte[] data)
    {
        lock (Bench.Gate) Handle(data);
    }

    protected abstract void Handle(byte[] data);

    protected void Write(string text) => Output?.Invoke(Latin1.GetBytes(text));

    /// <summary>One answer line, framed by CR LF as modules frame it.</summary>
    protected void Line(string text) => Write("\r\n" + text + "\r\n");
}

/// <summary>一张 SIM 卡 / one SIM card with its SMS storage ("SM": index → read flag and PDU).</summary>
public sealed class Sim
{
    internal Sim(string iccid, string imsi, string number, string op, bool showsNumber, decimal balance)
    {
        Iccid = iccid;
        Imsi = imsi;
        Number = number;
        Operator = op;
        ShowsNumber = showsNumber;
        Balance = balance;
    }

    public string Iccid { get; }
    public string Imsi { get; }
    public string Number { get; }
    public string Operator { get; }
    /// <summary>Whether AT+CNUM reveals the number.</summary>
    public bool ShowsNumber { get; }
    /// <summary>Kept per SIM, charged per SMS sent, told by USSD *100#.</summary>
    public decimal Balance { get; internal set; }
    internal SortedDictionary<int, (bool Read, string Pdu)> Storage { get; } = new();
}

/// <summary>One SUBMIT a modem accepted; DeliveredTo names the bench modem it reached, if any.</summary>
public sealed record SentSms(string Com, string From, string To, string Text, int Part, int Parts, string? DeliveredTo, DateTime At);

public sealed class DeviceBench
{
    /// <summary>SM storage places per SIM.</summary>
    public const int Capacity = 50;

    private readonly List<SentSms> _sent = new();
    private int _reference;

    /// <param name="bootMs">How long a modem stays silent after AT+CFUN=1,1.</param>
    public DeviceBench(int bootMs = 2500)
    {
        BootMs = bootMs;
        Bank = new SimBankDevice(this, "COM33", "/dev/ttyUSB33", 2, 4);
        Modems = new[] { new Modem(this, "COM101", "/dev/ttyUSB101", 1), new Modem(this, "COM102", "/dev/ttyUSB102", 2) };
        Factory = new MemorySerialPortFactory(this);
    }

    /// <summary>One lock for the whole bench: devices talk to each other while handling input.</summary>
    internal object Gate { get; } = new();

    public int BootMs { get; set; }

    public SimBankDevice Bank { get; }

    public IReadOnlyList<Modem> Modems { get; }

    public IEnumerable<Device> Devices => Modems.Cast<Device>().Append(Bank);

    /// <summary>In-memory serial ports over these devices (for the tests).</summary>
    public ISerialPortFactory Factory { get; }

    /// <summary>By COM name or path: "COM101", "/dev/ttyUSB101".</summary>
    internal Device? Find(string name) =>
        Devices.FirstOrDefault(d => string.Equals(d.Com, ComName.FromPath(name), StringComparison.OrdinalIgnoreCase));

    public Modem Modem(string com) =>
        Find(com) as Modem ?? throw new ArgumentException("没有这个猫口 / no such modem: " + com);

    public IReadOnlyList<SentSms> Sent
    {
        get { lock (Gate) return _sent.ToArray(); }
    }

    /// <summary>An SMS from outside: stored on the modem's SIM as DELIVER PDUs (split with a concat header when long), each announced by +CMTI.</summary>
    public IReadOnlyList<int> InjectSms(string com, string from, string text)
    {
        lock (Gate)
        {
            var modem = Modem(com);
            var plan = PduCodec.PlanSegments(text);
            var reference = _reference = (_reference + 1) & 0xFF;
            var indexes = new List<int>();
            for (var i = 0; i < plan.Segments.Count; i++)
            {
                var concat = plan.Segments.Count > 1 ? new ConcatInfo(reference, plan.Segments.Count, i + 1, 8) : null;
                var pdu = PduCodec.EncodeDeliver(from, from.Any(char.IsLetter), plan.Segments[i], plan.Encoding, date: DateTime.UtcNow, udh: concat!);
                indexes.Add(modem.Store(pdu) ?? throw new InvalidOperationException(com + " 没有 SIM 或存储已满 / no SIM or storage full"));
            }

            return indexes;
        }
    }

    /// <summary>rssi as AT+CSQ reports it (99 = none), reg as AT+CREG reports it (1 home, 5 roaming, 0/2/3 not registered).</summary>
    public void SetSignal(string com, int rssi, int reg)
    {
        lock (Gate)
        {
            var modem = Modem(com);
            modem.Rssi = rssi;
            modem.Reg = reg;
        }
    }

    /// <summary>A SUBMIT to a SIM sitting in a bench modem becomes a DELIVER there; any other is only recorded.</summary>
    internal void Route(Modem from, DecodedPdu submit)
    {
        var concat = submit.Udh?.Concat;
        var target = Modems.FirstOrDefault(m => m.Sim != null && SameNumber(m.Sim.Number, submit.Sender));
        target?.Store(PduCodec.EncodeDeliver(from.Sim!.Number, false, submit.Body, submit.Encoding, date: DateTime.UtcNow, udh: concat!));
        _sent.Add(new SentSms(from.Com, from.Sim!.Number, submit.Sender, submit.Body, concat?.Sequence ?? 1, concat?.Total ?? 1, target?.Com, DateTime.UtcNow));
    }

    /// <summary>Same digits, or one ends with the other (+8613800001011 and 13800001011).</summary>
    private static bool SameNumber(string a, string b)
    {
        var x = new string(a.Where(char.IsDigit).ToArray());
        var y = new string(b.Where(char.IsDigit).ToArray());
        return x == y || (Math.Min(x.Length, y.Length) >= 7 && (x.EndsWith(y, StringComparison.Ordinal) || y.EndsWith(x, StringComparison.Ordinal)));
    }
}
