/*
 * Chooses and assembles the modem backend from config, then optionally wraps it with a SIM bank.
 * The provider name picks either the HTTP-based backend or the serial AT backend. When the bank is
 * enabled and a serial factory exists, the bank is built from the SimBank section. It is then
 * combined with the base provider in a CompositeProvider, which also receives the channel map and
 * the numbers path.
 */
using System;
using System.Net.Http;
using SimNest.Core.Config;
using SimNest.Core.Logging;
using SimNest.Core.Providers;
using SimNest.Core.Serial;

namespace SimNest.Core.Agent;

/// <summary>
/// Builds the modem provider a config names. <c>serial_at</c> takes an injected serial port and <c>dangdangmao_api</c>
/// takes an injected HTTP client, so the core assembly never references <c>System.IO.Ports</c> directly —
/// it reaches hardware through the port that was handed in. A composite wrap layers the adapter on
/// top when the bank is wanted.
/// </summary>
public static class ProviderFactory
{
    /// <param name="serial">Serial factory; <c>serial_at</c> cannot start without one.</param>
    /// <param name="http">HTTP client <c>dangdangmao_api</c> reports and binds over.</param>
    public static IModemProvider Create(AppConfig config, ISerialPortFactory? serial, ILogger? log = null,
        HttpClient? http = null)
    {
        IModemProvider provider;
        // The comparison ignores case; any other value, including null or empty, selects the
        // serial backend.
        if (string.Equals(config.Provider, "dangdangmao_api", StringComparison.OrdinalIgnoreCase))
        {
            provider = new DangdangmaoApiProvider(config.Dangdangmao, http, log);
        }
        else
        {
            // A missing factory is a configuration error for serial_at, and construction fails
            // with code CONFIG.
            if (serial == null)
            {
                throw new ProviderException("CONFIG", "serial_at 需要一个串口实现 / serial_at needs a serial port factory(Windows 上由 App 注入)");
            }

            provider = new SerialAtProvider(serial, config.SerialAt.ToOptions(), log);
        }

        if (!config.SimBank.Enabled)
        {
            return provider;
        }

        // The bank needs the serial factory even when the base provider is HTTP-based; without
        // one, a warning is logged and the unwrapped provider is returned.
        if (serial == null)
        {
            log?.Warn("simbank: 没有串口实现,卡池功能不可用 / no serial factory, simbank disabled");
            return provider;
        }

        var bank = new KumaoSimBank(serial, new SimBankOptions
        {
            Port = config.SimBank.Port,
            BaudRate = config.SimBank.BaudRate,
            Channels = config.SimBank.Channels,
            SlotsPerChannel = config.SimBank.SlotsPerChannel,
            CommandTimeoutMs = config.SimBank.CommandTimeoutMs,
        }, log);
        // An empty ChannelMap is passed as null.
        return new CompositeProvider(provider, bank, new CompositeOptions
        {
            ChannelMap = config.SimBank.ChannelMap.Count > 0 ? config.SimBank.ChannelMap : null,
            NumbersPath = config.NumbersPath,
        }, log);
    }
}
