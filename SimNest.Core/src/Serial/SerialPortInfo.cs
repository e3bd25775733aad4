/*
 * Describes a serial port by the name it is opened with, its device path and its USB identity, and
 * converts between bytes and text using Latin-1, one char per byte. GetString widens each byte to
 * the char with the same code, and GetBytes keeps each char's low eight bits, so bytes taken
 * through a string and back come out unchanged.
 */
using Microsoft.Win32;

namespace SimNest.Core.Serial
{
    /// <summary>
    /// 一个串口的信息。
    ///
    /// What we know about one COM port: the name it is opened by, its path,
    /// the driver's friendly name and the USB identity.
    /// </summary>
    public sealed class SerialPortInfo
    {
        /// <summary>设备路径 / Device path of this port.</summary>
        public string? Path { get; set; }

        /// <summary>
        /// 打开时用的名字 / The name the port is opened by.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>驱动给出的友好名 / The driver's friendly name.</summary>
        public string? FriendlyName { get; set; }

        /// <summary>USB VID / USB vendor id.</summary>
        public string? VendorId { get; set; }

        /// <summary>USB PID / USB product id.</summary>
        public string? ProductId { get; set; }

        /// <summary>制造商 / Manufacturer.</summary>
        public string? Manufacturer { get; set; }

        /// <summary>序列号 / Serial number.</summary>
        public string? SerialNumber { get; set; }

        /// <summary>PnP 设备实例 ID / PnP device-instance id.</summary>
        public string? PnpId { get; set; }
    }

    /// <summary>Latin-1 (ISO-8859-1) conversion — byte-for-byte with one char per byte.
    /// 字节一一对应的转换，承担协议文本的边界转换。</summary>
    public static class Latin1
    {
        /// <summary>Decode bytes[offset .. offset+count) as Latin-1 / 将字节段按 Latin-1 逐字节解码。</summary>
        public static string GetString(byte[] bytes, int offset, int count)
        {
            // Bounds are not checked first: a range past the end of the array throws
            // IndexOutOfRangeException partway through, and a negative count fails at the
            // allocation.
            var chars = new char[count];
            for (var i = 0; i < count; i++)
                chars[i] = (char)bytes[offset + i];
            return new string(chars);
        }

        /// <summary>Decode an entire byte array as Latin-1 / 将整个字节数组按 Latin-1 解码。</summary>
        public static string GetString(byte[] bytes) => GetString(bytes, 0, bytes.Length);

        /// <summary>Encode text as Latin-1, mapping code points to bytes 0x00..0xFF (AT text, keyword scanning) /
        /// 将文本编码为 Latin-1（码点 0x00..0xFF 直接落字节）— 用于 AT 文本与关键词扫描。</summary>
        public static byte[] GetBytes(string text)
        {
            var bytes = new byte[text.Length];
            for (var i = 0; i < text.Length; i++)
                bytes[i] = (byte)(text[i] & 0xFF);
            return bytes;
        }
    }
}
