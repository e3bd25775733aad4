/*
 * Parses received PDU hex into a DecodedPdu and builds outbound SMS-SUBMIT and SMS-DELIVER PDUs.
 * DecodeDeliver reads the SMSC address and the first octet, then takes one of three paths: it
 * hands SUBMIT layouts to DecodeSubmitBody, returns a stub for other non-DELIVER types, or reads
 * the sender, PID, DCS, timestamp and user data itself. For sending, BuildSubmitPdus calls
 * PlanSegments to choose an encoding and split the body, then calls EncodeSubmit once per segment.
 * EncodeSubmit shares BuildUserData with EncodeDeliver to produce the header-plus-payload hex and
 * its length field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimNest.Core.Pdu
{
    /// <summary>
    /// Sender and Body default to empty strings rather than null, so a stub result for an unparsed
    /// type still carries strings.
    /// </summary>
    public sealed class DecodedPdu
    {
        public PduType Type { get; set; } = PduType.Unknown;
        public int Mti { get; set; }
        public string Smsc { get; set; }
        public string Sender { get; set; } = string.Empty;
        public int SenderTon { get; set; }
        public bool SenderAlphanumeric { get; set; }
        public int Pid { get; set; }
        public int DcsByte { get; set; }
        public SmsEncoding Encoding { get; set; }
        public SctsValue Scts { get; set; }
        public string Body { get; set; } = string.Empty;
        public UdhInfo Udh { get; set; }
        public string Raw { get; set; } = string.Empty;

        /// <summary>Receive time for the row, falling back to now.</summary>
        public string ReceivedAt
        {
            // With no timestamp, as for SUBMIT and stub results, every read returns the current
            // UTC time, so the value changes between reads.
            get { return Scts !=  null ? Scts.Iso : DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// One encoded segment. Hex is the full PDU including a leading empty SMSC field, TpLen is the
    /// octet count without that field, and Sequence and Total give the segment's place in the
    /// split.
    /// </summary>
    public sealed class SubmitPdu
    {
        public SubmitPdu(string hex, int tpLen, SmsEncoding encoding, int sequence, int total, string text)
        {
            Hex = hex;
            TpLen = tpLen;
            Encoding = encoding;
            Sequence = sequence;
            Total = total;
            Text = text;
        }

        public string Hex { get; }
        public int TpLen { get; }
        public SmsEncoding Encoding { get; }
        public int Sequence { get; }
        public int Total { get; }
        public string Text { get; }
    }

    public sealed class SegmentPlan
    {
        public SegmentPlan(SmsEncoding encoding, IReadOnlyList<string> segments)
        {
            Encoding = encoding;
            Segments = segments;
        }

        public SmsEncoding Encoding { get; }
        public IReadOnlyList<string> Segments { get; }
    }

    public static class PduCodec
    {
        /// <summary>
        /// Per-segment limits in septets or UCS-2 units. The multi-part limits are what remains
        /// once the concatenation header takes its share, e.g. 160 - 7 = 153 and 70 - 3 = 67.
        /// </summary>
        public const int Gsm7Single = 160;
        public const int Gsm7Multi = 153;
        public const int Ucs2Single = 70;
        public const int Ucs2Multi = 67;

        public static DecodedPdu DecodeDeliver(string hex)
        {
            var raw = Hex.ToBytes(hex);
            // Eight octets is the only length check made before fields are read; a malformed PDU
            // can still run past the end later and throw IndexOutOfRangeException.
            if (raw.Length < 8)
            {
                throw new FormatException("PDU 太短 / PDU too short (" + raw.Length + " bytes)");
            }

            // Re-encoding the parsed bytes gives an upper-case copy with separators removed, which
            // is stored as Raw.
            var rawHex = Hex.ToHex(raw);
            var index = 0;

            // index advances by the octets each field consumes, so every later field position
            // depends on the SMSC length being read correctly.
            var smsc = AddressCodec.DecodeSmsc(raw, index);
            index += smsc.Bytes;

            var first = raw[index];
            index++;
            // The low two bits give the message type: 0 is parsed here as DELIVER, 1 as SUBMIT, 2
            // is tagged as a status report, and 3 as unknown. Bit 0x40 says the user data begins
            // with a header.
            var mti = first & 0x03;
            var udhi = (first & 0x40) != 0;

            if (mti == 1)
            {
                return DecodeSubmitBody(raw, index, first, rawHex, smsc);
            }

            if (mti != 0)
            {
                // Status reports and unknown types are not parsed further; only the type, MTI and
                // raw hex are filled in.
                return new DecodedPdu
                {
                    Type = mti == 2 ? PduType.StatusReport : PduType.Unknown,
                    Mti = mti,
                    Raw = rawHex,
                };
            }

            var sender = AddressCodec.Decode(raw, index);
            index += sender.Bytes;

            var pid = raw[index]; index++;
            var dcs = raw[index]; index++;
            // Scts.Decode consumes seven octets; an invalid date there falls back to the current
            // time instead of throwing.
            var scts = Scts.Decode(raw, index); index += Scts.Length;
            var udl = raw[index]; index++;
            var encoding = Dcs.Decode(dcs);
            // The window passed is the rest of the buffer, so user-data decoding stops at the end
            // of the PDU even when UDL claims more.
            var body = DecodeUserData(raw, index, raw.Length - index, udl, encoding, udhi);

            return new DecodedPdu
            {
                Type = PduType.Deliver,
                Mti = mti,
                Smsc = string.IsNullOrEmpty(smsc.Text) ? null : smsc.Text,
                Sender = sender.Text,
                SenderTon = sender.Ton,
                SenderAlphanumeric = sender.IsAlphanumeric,
                Pid = pid,
                DcsByte = dcs,
                Encoding = encoding,
                Scts = scts,
                Udh = body.Udh,
                Body = body.Text,
                Raw = rawHex,
            };
        }

        private static DecodedPdu DecodeSubmitBody(byte[] buffer, int offset, int first, string raw, SmsAddress smsc)
        {
            var info = new DecodedPdu { Type = PduType.Submit, Mti = 1, Raw = raw };
            if (!string.IsNullOrEmpty(smsc.Text))
            {
                info.Smsc = smsc.Text;
            }

            try
            {
                offset++; // message reference
                var destination = AddressCodec.Decode(buffer, offset);
                offset += destination.Bytes;

                // In a SUBMIT the address read here is the destination; it is stored in the Sender
                // fields.
                info.Sender = destination.Text;
                info.SenderTon = destination.Ton;
                info.SenderAlphanumeric = destination.IsAlphanumeric;
                info.Pid = buffer[offset]; offset++;

                var dcs = buffer[offset]; offset++;
                info.DcsByte = dcs;

                // Bits 0x18 of the first octet give the validity-period format: 0x10 means a
                // one-octet relative period, 0x08 or 0x18 means seven octets, and 0 means there is
                // no period. The period is skipped, not stored.
                var vpf = first & 0x18;
                if (vpf == 0x10)
                {
                    offset += 1;
                }
                else if (vpf == 0x08 || vpf == 0x18)
                {
                    offset += 7;
                }

                var udl = buffer[offset]; offset++;
                var encoding = Dcs.Decode(dcs);
                info.Encoding = encoding;

                var body = DecodeUserData(buffer, offset, buffer.Length - offset, udl, encoding, (first & 0x40) != 0);
                info.Body = body.Text;
                info.Udh = body.Udh;
            }
            catch (IndexOutOfRangeException)
            {
                // Truncated SUBMIT tail; keep what was decoded so far.
            }

            return info;
        }

        private static UserData DecodeUserData(byte[] buffer, int offset, int count, int udl, SmsEncoding encoding, bool hasUdh)
        {
            UdhInfo udh = null;
            var udhOctets = 0;
            // The count > 0 check guards the read of the header-length octet. The header takes 1 +
            // UDHL octets, and Udh.Decode is given no more than what remains in the window.
            if (hasUdh && count > 0)
            {
                var udhl = buffer[offset];
                udhOctets = 1 + udhl;
                udh = Udh.Decode(buffer, offset + 1, Math.Min(udhl, count - 1));
            }

            if (encoding == SmsEncoding.Gsm7)
            {
                var fillBits = Gsm7.FillBits(udhOctets);
                // In GSM 7-bit, UDL counts septets including the header, which is rounded up to
                // whole septets; e.g. a 6-octet header takes (48 + 6) / 7 = 7 septets, so a UDL of
                // 160 leaves 153 text septets.
                var udlSeptets = Math.Max(0, udl - ((udhOctets * 8) + 6) / 7);
                // Starting at the fill-bit position lines the first text septet up after the
                // header padding.
                var septets = Gsm7.Unpack(buffer, offset + udhOctets, Math.Max(0, count - udhOctets), udlSeptets, fillBits);
                return new UserData(Gsm7.Decode(septets), udh);
            }

            var payloadOffset = offset + udhOctets;
            // In UCS-2 and 8-bit data, UDL counts octets including the header and is capped at the
            // octets present; e.g. a UDL of 140 with a 6-octet header leaves 134 payload octets.
            var payloadLength = Math.Max(0, Math.Min(count, udl) - udhOctets);

            if (encoding == SmsEncoding.Ucs2)
            {
                return new UserData(Ucs2.Decode(buffer, payloadOffset, payloadLength), udh);
            }

            // 8-bit binary bodies are not meaningful text; surface the raw
            // octets as Latin-1 so they can still be inspected.
            var sb = new StringBuilder(payloadLength);
            var end = Math.Min(buffer.Length, payloadOffset + payloadLength);
            for (var i = payloadOffset; i < end; i++)
            {
                // Each octet becomes the char with the same value, in the range 0 to 255.
                sb.Append((char)buffer[i]);
            }

            return new UserData(sb.ToString(), udh);
        }

        private static BuiltUserData BuildUserData(string body, SmsEncoding encoding, byte[] udhBuf)
        {
            // udhBuf arrives without its length octet; the length octet is prepended below and
            // counted in udhOctets.
            var udhOctets = udhBuf == null ? 0 : 1 + udhBuf.Length;
            var udhHex = string.Empty;
            if (udhBuf != null)
            {
                var header = new byte[udhBuf.Length + 1];
                header[0] = (byte)udhBuf.Length;
                Array.Copy(udhBuf, 0, header, 1, udhBuf.Length);
                udhHex = Hex.ToHex(header);
            }

            if (encoding == SmsEncoding.Gsm7)
            {
                var septets = Gsm7.Encode(body);
                var packed = Gsm7.Pack(septets, Gsm7.FillBits(udhOctets));
                // For GSM 7-bit, UDL is the header's septets rounded up plus the text septets;
                // e.g. a 6-octet header and 10 text septets give 7 + 10 = 17.
                return new BuiltUserData(((udhOctets * 8) + 6) / 7 + septets.Length, (udhHex + Hex.ToHex(packed)).ToUpperInvariant());
            }

            byte[] payload;
            if (encoding == SmsEncoding.Ucs2)
            {
                payload = Ucs2.Encode(body);
            }
            else
            {
                // Any encoding other than GSM 7-bit and UCS-2 keeps only the low byte of each
                // char.
                payload = new byte[body.Length];
                for (var i = 0; i < body.Length; i++)
                {
                    payload[i] = (byte)body[i];
                }
            }

            // For UCS-2 and 8-bit data, UDL counts octets, header included.
            return new BuiltUserData(udhOctets + payload.Length, (udhHex + Hex.ToHex(payload)).ToUpperInvariant());
        }

        /// <summary>Encode a SMS-DELIVER (phone -> SIM storage layout).</summary>
        public static string EncodeDeliver(
            string sender = "10086",
            bool senderAlphanumeric = false,
            string body = "",
            SmsEncoding? encoding = null,
            string smsc = null,
            DateTime? date = null,
            int offsetMinutes = 8 * 60,
            ConcatInfo udh = null,
            int pid = 0)
        {
            // With no encoding given, GSM 7-bit is chosen when every character has a non-zero
            // cost, and UCS-2 otherwise; PlanSegments uses the same rule.
            var kind = encoding ?? (Gsm7.CanEncode(body) ? SmsEncoding.Gsm7 : SmsEncoding.Ucs2);
            var udhBuf = udh == null ? null : Udh.EncodeConcat(udh.Reference, udh.Total, udh.Sequence, udh.Bits);
            var content = BuildUserData(body, kind, udhBuf);

            // The 0x04 bit is set on top of message type 0, and 0x40 is added only when a
            // concatenation header is present.
            var first = 0x04 | (udhBuf != null ? 0x40 : 0);
            // With no date given, a fixed timestamp is used, so repeated calls produce the same
            // PDU.
            var scts = date ?? new DateTime(2026, 9, 21, 4, 0, 0, DateTimeKind.Utc);
            var senderHex = senderAlphanumeric ? AddressCodec.EncodeAlphanumeric(sender) : AddressCodec.Encode(sender);

            // A null smsc writes 00, an empty SMSC field; the fields then follow in DELIVER order.
            var pdu = (smsc != null ? AddressCodec.EncodeSmsc(smsc) : "00")
                + Hex.ToHex((byte)first)
                + senderHex
                + Hex.ToHex((byte)pid)
                + Hex.ToHex(Dcs.Encode(kind))
                + Scts.Encode(scts, offsetMinutes)
                + Hex.ToHex((byte)content.Udl)
                + content.Hex;

            return pdu.ToUpperInvariant();
        }

        /// <summary>
        /// Split an outbound body into wire segments: GSM 7-bit when every
        /// character fits (extension characters count as two), otherwise UCS-2.
        /// Concatenated UDH costs 7 septets / 3 UCS-2 units per segment, one more of each with a
        /// 16-bit reference.
        /// </summary>
        public static SegmentPlan PlanSegments(string body, bool forceUcs2 = false, int udhBits = 8)
        {
            var text = body ?? string.Empty;
            // forceUcs2 selects UCS-2 even for text that GSM 7-bit could carry.
            var encoding = !forceUcs2 && Gsm7.CanEncode(text) ? SmsEncoding.Gsm7 : SmsEncoding.Ucs2;
            var single = encoding == SmsEncoding.Gsm7 ? Gsm7Single : Ucs2Single;
            // The 16-bit reference header is one octet longer: 152 septets or 66 UCS-2 units.
            var multi = (encoding == SmsEncoding.Gsm7 ? Gsm7Multi : Ucs2Multi) - (udhBits == 16 ? 1 : 0);

            // Each unit is a single char or a surrogate pair with its cost, so a split never
            // breaks a pair and GSM escape pairs stay together.
            var units = SplitUnits(text, encoding);

            var total = 0;
            foreach (var unit in units)
            {
                total += unit.Cost;
            }

            // Text that fits one segment is kept whole and sent without a header; e.g. 160 GSM
            // septets give one segment, while 161 split into 153 and 8.
            if (total <= single)
            {
                return new SegmentPlan(encoding, new[] { text });
            }

            var segments = new List<string>();
            var current = new StringBuilder();
            var currentCost = 0;
            foreach (var unit in units)
            {
                // A unit that would push the running cost past the multi-part limit closes the
                // current segment and starts a new one.
                if (currentCost + unit.Cost > multi)
                {
                    segments.Add(current.ToString());
                    current.Clear();
                    currentCost = 0;
                }

                current.Append(unit.Text);
                currentCost += unit.Cost;
            }

            if (current.Length > 0)
            {
                segments.Add(current.ToString());
            }

            return new SegmentPlan(encoding, segments);
        }

        private static List<TextUnit> SplitUnits(string text, SmsEncoding encoding)
        {
            var units = new List<TextUnit>(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                // A surrogate pair is kept together as one unit.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    var pair = text.Substring(i, 2);
                    // In GSM 7-bit a pair costs the sum of its halves' costs; in UCS-2 it takes
                    // two 16-bit units.
                    var cost = encoding == SmsEncoding.Gsm7
                        ? Gsm7.Cost(text[i]) + Gsm7.Cost(text[i + 1])
                        : 2;
                    units.Add(new TextUnit(pair, cost));
                    i++;
                    continue;
                }

                units.Add(new TextUnit(
                    text[i].ToString(),
                    encoding == SmsEncoding.Gsm7 ? Gsm7.Cost(text[i]) : 1));
            }

            return units;
        }

        /// <summary>
        /// Encode a SMS-SUBMIT PDU. The length written into the command is
        /// <c>TP-DA .. TP-UD</c> (no SMSC prefix), per the +CMGS rules.
        /// </summary>
        public static SubmitPdu EncodeSubmit(
            string to,
            string body = "",
            SmsEncoding? encoding = null,
            ConcatInfo udh = null,
            int mr = 0,
            int validityPeriod = 170,
            int sequence = 1,
            int total = 1)
        {
            var kind = encoding ?? (Gsm7.CanEncode(body) ? SmsEncoding.Gsm7 : SmsEncoding.Ucs2);
            var udhBuf = udh == null ? null : Udh.EncodeConcat(udh.Reference, udh.Total, udh.Sequence, udh.Bits);
            var content = BuildUserData(body, kind, udhBuf);
            // 0x11 sets message type 1 with the relative validity-period format, which is why
            // exactly one validity octet is written below; 0x40 marks a header.
            var first = 0x11 | (udhBuf != null ? 0x40 : 0);

            // Field order: first octet, message reference, destination, PID 00, DCS, validity,
            // UDL, user data.
            var tpdu = Hex.ToHex((byte)first)
                + Hex.ToHex((byte)mr)
                + AddressCodec.Encode(to)
                + "00"
                + Hex.ToHex(Dcs.Encode(kind))
                + Hex.ToHex((byte)validityPeriod)
                + Hex.ToHex((byte)content.Udl)
                + content.Hex;

            // The leading 00 is an empty SMSC field that TpLen leaves out; e.g. a TPDU of 36
            // hex digits gives a TpLen of 18.
            return new SubmitPdu(
                ("00" + tpdu).ToUpperInvariant(),
                tpdu.Length / 2,
                kind,
                sequence,
                total,
                body);
        }

        /// <summary>
        /// Plan and encode a complete outbound SMS. Each segment carries a
        /// concatenation header when the body splits; the shared
        /// <paramref name="reference"/> is allocated by the caller.
        /// </summary>
        public static IReadOnlyList<SubmitPdu> BuildSubmitPdus(string to, string body, int reference = 0, bool forceUcs2 = false, int udhBits = 8)
        {
            var plan = PlanSegments(body, forceUcs2, udhBits);
            var total = plan.Segments.Count;
            var result = new List<SubmitPdu>(total);
            for (var i = 0; i < total; i++)
            {
                // A single segment gets no header; split segments share one reference and total,
                // and their sequence numbers start at 1.
                var concat = total > 1 ? new ConcatInfo(reference, total, i + 1, udhBits) : null;
                // The default mr and validity are passed explicitly because the sequence and total
                // parameters come after them.
                result.Add(EncodeSubmit(to, plan.Segments[i], plan.Encoding, concat, 0, 170, i + 1, total));
            }

            return result;
        }

        private readonly struct UserData
        {
            public UserData(string text, UdhInfo udh)
            {
                Text = text;
                Udh = udh;
            }

            public string Text { get; }
            public UdhInfo Udh { get; }
        }

        private readonly struct BuiltUserData
        {
            public BuiltUserData(int udl, string hex)
            {
                Udl = udl;
                Hex = hex;
            }

            public int Udl { get; }
            public string Hex { get; }
        }

        /// <summary>
        /// One char or surrogate pair together with its cost towards the segment limit.
        /// </summary>
        private readonly struct TextUnit
        {
            public TextUnit(string text, int cost)
            {
                Text = text;
                Cost = cost;
            }

            public string Text { get; }
            public int Cost { get; }
        }
    }
}
