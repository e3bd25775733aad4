/*
 * Stand-in for one GSM modem on a serial port, for running and testing here without hardware. It
 * answers, in PDU mode, the AT commands PortRunner, SerialAtProvider and SelfCheck send; keeps the
 * SMS of its SIM in the SIM's storage; hands each SUBMIT to the bench to route; answers USSD from
 * the SIM; and on AT+CFUN=1,1 falls silent for the bench's boot time, then comes back with the SIM
 * its bank channel holds by then. Anything else is ERROR; echo follows ATE0/ATE1.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SimNest.Core.Pdu;
using SimNest.Core.Serial;
using static System.FormattableString;

namespace SimNest.Stubs;

public sealed class Modem : Device
{
    private static readonly Regex NeedsSim = new(@"^AT\+(CPIN\?|CCID|CIMI|CNUM|CUSD=|CMG[LRDS]=)", RegexOptions.CultureInvariant);
    private static readonly Regex Cmgs = new(@"^AT\+CMGS=(\d+)$", RegexOptions.CultureInvariant);
    private static readonly Regex Cmgr = new(@"^AT\+CMG([RD])=(\d+)$", RegexOptions.CultureInvariant);
    private static readonly Regex Cusd = new("^AT\\+CUSD=1,\"([^\"]*)\",15$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly StringBuilder _line = new();
    /// <summary>Non-null between the "> " prompt and the Ctrl-Z that ends the PDU.</summary>
    private StringBuilder? _pdu;
    private int _pduLength;
    private bool _echo = true;
    private bool _booting;
    /// <summary>Counts restarts, so an answer scheduled before a restart is dropped.</summary>
    private int _boots;
    private int _cmee;
    private int _mr;

    internal Modem(DeviceBench bench, string com, string path, int channel)
        : base(bench, com, path)
    {
        Channel = channel;
        Sim = bench.Bank.SimAt(channel);
    }

    /// <summary>The bank channel that feeds this modem.</summary>
    public int Channel { get; }

    /// <summary>The SIM read at power-on or the last restart; null when that slot was empty.</summary>
    public Sim? Sim { get; private set; }

    public int Rssi { get; internal set; } = 23;

    public int Reg { get; internal set; } = 1;

    private string Imei => Invariant($"86753090{Channel:D7}");

    private bool Registered => Sim != null && (Reg == 1 || Reg == 5);

    protected override void Handle(byte[] data)
    {
        if (_booting) return;
        if (_echo) Write(Latin1.GetString(data));
        foreach (var b in data)
        {
            var c = (char)b;
            if (_booting) return;
            if (_pdu != null)
            {
                if (c == '\x1A') Submit();
                else if (!char.IsWhiteSpace(c)) _pdu.Append(c);
            }
            else if (c == '\r' || c == '\n')
            {
                var line = _line.ToString().Trim();
                _line.Clear();
                if (line.Length > 0) Execute(line);
            }
            else
            {
                _line.Append(c);
            }
        }
    }

    private void Execute(string line)
    {
        var cmd = line.ToUpperInvariant();
        var sim = Sim;
        Match m;
        if (cmd is "AT" or "AT+CMGF=0" or "AT+COPS=3,0" || cmd.StartsWith("AT+CNMI=", StringComparison.Ordinal)) Ok();
        else if (cmd is "ATE0" or "ATE1") { _echo = cmd == "ATE1"; Ok(); }
        else if (cmd is "AT+CMEE=0" or "AT+CMEE=1") { _cmee = cmd[^1] - '0'; Ok(); }
        else if (cmd == "AT+CGMM") Ok("BENCH-M1");
        else if (cmd == "AT+CGSN") Ok(Imei);
        else if (cmd == "AT+CSQ") Ok(Invariant($"+CSQ: {Rssi},99"));
        else if (cmd is "AT+CREG?" or "AT+CEREG?") Ok(Invariant($"{cmd.Substring(2, cmd.Length - 3)}: 0,{(sim == null ? 0 : Reg)}"));
        else if (cmd == "AT+COPS?") Ok(Registered ? "+COPS: 0,0,\"" + sim!.Operator + "\",7" : "+COPS: 0");
        else if (cmd == "AT+CFUN=1,1") { Ok(); Reboot(); }
        else if (sim == null && NeedsSim.IsMatch(cmd)) Error(cmd.StartsWith("AT+CMG", StringComparison.Ordinal) ? "+CMS ERROR: 310" : "+CME ERROR: 10");
        else if (cmd == "AT+CPIN?") Ok("+CPIN: READY");
        else if (cmd == "AT+CCID") Ok("+CCID: " + sim!.Iccid);
        else if (cmd == "AT+CIMI") Ok(sim!.Imsi);
        else if (cmd == "AT+CNUM") Ok(sim!.ShowsNumber ? new[] { "+CNUM: \"\",\"" + sim.Number + "\",145" } : Array.Empty<string>());
        else if (cmd == "AT+CMGL=4") List(sim!);
        else if ((m = Cmgr.Match(cmd)).Success) Read(sim!, m.Groups[1].Value == "D", int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        else if ((m = Cmgs.Match(cmd)).Success && !Registered) Error("+CMS ERROR: 331");
        else if (m.Success)
        {
            _pduLength = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            _pdu = new StringBuilder();
            Write("\r\n> ");
        }
        else if ((m = Cusd.Match(line)).Success) Ussd(sim!, m.Groups[1].Value);
        else Error(null);
    }

    private void Ok(params string[] lines)
    {
        foreach (var line in lines) Line(line);
        Line("OK");
    }

    /// <summary>The numbered error when AT+CMEE=1 asked for it, else a bare ERROR.</summary>
    private void Error(string? numbered) => Line(_cmee == 1 && numbered != null ? numbered : "ERROR");

    private void List(Sim sim)
    {
        foreach (var (index, sms) in sim.Storage.ToArray())
        {
            Line(Invariant($"+CMGL: {index},{(sms.Read ? 1 : 0)},,{TpLength(sms.Pdu)}"));
            Line(sms.Pdu);
            sim.Storage[index] = (true, sms.Pdu);
        }

        Line("OK");
    }

    /// <summary>AT+CMGR (read, marks it read) or AT+CMGD (delete); an empty index answers a bare OK.</summary>
    private void Read(Sim sim, bool delete, int index)
    {
        if (delete) sim.Storage.Remove(index);
        else if (sim.Storage.TryGetValue(index, out var sms))
        {
            sim.Storage[index] = (true, sms.Pdu);
            Ok(Invariant($"+CMGR: {(sms.Read ? 1 : 0)},,{TpLength(sms.Pdu)}"), sms.Pdu);
            return;
        }

        Ok();
    }

    /// <summary>The PDU after the prompt: checked against the AT+CMGS length, answered, then routed.</summary>
    private void Submit()
    {
        var hex = _pdu!.ToString();
        _pdu = null;
        DecodedPdu submit;
        try
        {
            submit = PduCodec.DecodeDeliver(hex);
        }
        catch (Exception)
        {
            Error("+CMS ERROR: 304");
            return;
        }

        if (submit.Type != PduType.Submit || TpLength(hex) != _pduLength)
        {
            Error("+CMS ERROR: 304");
            return;
        }

        _mr = (_mr + 1) & 0xFF;
        Sim!.Balance -= 0.1m;
        Ok(Invariant($"+CMGS: {_mr}"));
        Bench.Route(this, submit);
    }

    /// <summary>*100# and *123# tell the balance (UCS-2, dcs 72), any other code the number (GSM text, dcs 15).</summary>
    private void Ussd(Sim sim, string code)
    {
        if (!Registered)
        {
            Error("+CME ERROR: 30");
            return;
        }

        Ok();
        var reply = code is "*100#" or "*123#"
            ? "+CUSD: 0,\"" + Hex.ToHex(Ucs2.Encode("余额 " + sim.Balance.ToString("0.00", CultureInfo.InvariantCulture) + " 元 / balance")) + "\",72"
            : "+CUSD: 0,\"Your number is " + sim.Number + "\",15";
        Later(300, () => Line(reply));
    }

    private void Reboot()
    {
        _booting = true;
        _boots++;
        _line.Clear();
        Later(Bench.BootMs, () =>
        {
            _booting = false;
            _echo = true;
            _cmee = 0;
            Sim = Bench.Bank.SimAt(Channel);
        });
    }

    /// <summary>Stores a DELIVER on this modem's SIM and announces it; null when there is no SIM or no free place.</summary>
    internal int? Store(string pdu)
    {
        var sim = Sim;
        var index = Enumerable.Range(1, DeviceBench.Capacity).FirstOrDefault(i => sim != null && !sim.Storage.ContainsKey(i));
        if (index == 0) return null;
        sim!.Storage[index] = (false, pdu);
        if (!_booting) Line(Invariant($"+CMTI: \"SM\",{index}"));
        return index;
    }

    private void Later(int ms, Action action)
    {
        var boots = _boots;
        _ = Task.Delay(ms).ContinueWith(_ =>
        {
            lock (Bench.Gate)
            {
                if (boots == _boots) action();
            }
        }, TaskScheduler.Default);
    }

    /// <summary>Octets after the SMSC field, the length AT+CMGS/CMGL/CMGR count.</summary>
    private static int TpLength(string hex) => hex.Length / 2 - 1 - Convert.ToInt32(hex.Substring(0, 2), 16);
}
