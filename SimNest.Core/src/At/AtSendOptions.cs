namespace SimNest.Core.At;

/// <summary>
/// Per-command knobs. Defaults give the ordinary "send AT, read to OK" behaviour;
/// <c>CMGS</c>, explicit timeouts and raw captures override.
/// </summary>
public sealed class AtSendOptions
{
    /// <summary>
    /// Overrides the session default deadline for this one command.
    /// Network registration / STK / long SMS routinely outlive the default — callers raise it explicitly
    /// rather than us guessing one big number for every command.
    /// </summary>
    public int? TimeoutMs { get; set; }

    /// <summary>
    /// Collect every line that is not an unsolicited result code into the response,
    /// not only the lines carrying <see cref="Prefix"/>.
    /// </summary>
    public bool CollectRaw { get; set; }

    /// <summary>
    /// The exchange completes at the module's first <c>&gt;</c> prompt (as after <c>AT+CMGS</c>)
    /// instead of waiting for <c>OK</c>.
    /// </summary>
    public bool WantPrompt { get; set; }

    /// <summary>Response prefix this command expects, e.g. <c>+CSQ</c> ⇒ responses are <c>+CSQ:</c> lines.</summary>
    public string? Prefix { get; set; }

    /// <summary>
    /// The name recorded for a raw payload instead of its content, so the payload itself never
    /// reaches a log.
    /// </summary>
    public string? Label { get; set; }
}
