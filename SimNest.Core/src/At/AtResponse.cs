/*
 * Holds one AT exchange that ended without error. AtSession builds it from the pending command's
 * collected lines plus either "OK" or ">" as the terminator.
 */
using System.Collections.Generic;

namespace SimNest.Core.At;

/// <summary>
/// One completed AT exchange: the information lines the module produced, and the terminator that
/// completed it (<c>OK</c>, or <c>&gt;</c> at the prompt).
/// </summary>
public sealed class AtResponse
{
    /// <summary>
    /// Lines is stored as given; AtSession always passes a fresh array from Snapshot, so later
    /// lines cannot change it.
    /// </summary>
    public AtResponse(IReadOnlyList<string> lines, string terminator)
    {
        Lines = lines;
        Terminator = terminator;
    }

    /// <summary>Information lines, in arrival order.</summary>
    public IReadOnlyList<string> Lines { get; }

    /// <summary>The line that ended the exchange. <c>OK</c> on success.</summary>
    public string Terminator { get; }

    /// <summary>All information lines joined with a space.</summary>
    public string Text => string.Join(" ", Lines);

    /// <summary>The value-bearing line of a single-answer query (<c>AT+CSQ</c> → <c>+CSQ: 21,0</c>). Null if there was none.</summary>
    public string? FirstLine => Lines.Count > 0 ? Lines[0] : null;
}
