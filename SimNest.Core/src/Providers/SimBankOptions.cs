/*
 * Serial settings for the SIM bank: port, baud rate, timeouts in milliseconds, and 8 channels of
 * 32 slots by default.
 */
namespace SimNest.Core.Providers
{
    public sealed class SimBankOptions
    {
        public string Port { get; set; } = "COM33";

        public int BaudRate { get; set; } = 115200;

        public int CommandTimeoutMs { get; set; } = 5000;

        public int OpenTimeoutMs { get; set; } = 5000;

        public int Channels { get; set; } = 8;

        public int SlotsPerChannel { get; set; } = 32;
    }
}
