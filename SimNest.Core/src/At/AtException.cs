/*
 * Defines the failure categories and the single exception type the AT layer reports. AtSession
 * picks a Kind and a stable Code string for each failure path and attaches the command label and
 * the lines collected so far. Callers branch on Kind and AtCode, while Message carries the
 * readable text.
 */
using System;
using System.Collections.Generic;

namespace SimNest.Core.At;

/// <summary>
/// AT 命令失败：超时、<c>ERROR</c>、<c>+CMS ERROR:</c> / <c>+CME ERROR:</c>、串口关闭，都包成这一个异常。
/// Every AT failure — timeout, <c>ERROR</c>, <c>+CMS ERROR:</c> / <c>+CME ERROR:</c>, serial closed — surfaces as this one exception.
/// </summary>
public enum AtErrorKind
{
    /// <summary>
    /// Default for the constructor's kind parameter, so an AT_BUSY refusal reports None. The
    /// numeric values do not follow declaration order.
    /// </summary>
    None = 0,
    /// <summary>等不到结束行 / no terminator before the deadline.</summary>
    Timeout = 4,
    /// <summary>模块回了裸 <c>ERROR</c> — 命令不被支持或参数错 / bare ERROR, unsupported or malformed.</summary>
    Error = 1,
    /// <summary>短信/运营商层错误 / SMS / operator-level error (<c>+CMS ERROR:</c>).</summary>
    Cms = 2,
    /// <summary>话机自身错误 / ME-local error (<c>+CME ERROR:</c>).</summary>
    Cme = 3,
    /// <summary>被取消 / session closed / serial closed underneath us.</summary>
    Closed = 5,
}

/// <summary>
/// AT-layer failure. <see cref="Kind"/> + <see cref="AtCode"/> let a caller react structurally
/// (mark a SIM bad on CME 11, back off on CMS 28…), while <see cref="Exception.Message"/> stays a greppable
/// one-liner in the log.
/// </summary>
public sealed class AtException : Exception
{
    /// <summary>
    /// Only message is required; a failure built with nothing else reports code AT_ERROR and Kind
    /// None.
    /// </summary>
    public AtException(string message,
        string code = "AT_ERROR",
        string? command = null,
        AtErrorKind kind = AtErrorKind.None,
        int? atCode = null,
        IReadOnlyList<string>? lines = null)
        : base(message)
    {
        Code = code;
        Command = command;
        Kind = kind;
        AtCode = atCode;
        // A null lines argument becomes an empty array, so Lines is never null.
        Lines = lines ?? Array.Empty<string>();
    }

    /// <summary>Machine-stable code, e.g. <c>AT_TIMEOUT</c>, <c>CMS_ERROR</c>, <c>CME_ERROR</c>, <c>SERIAL_CLOSED</c>.</summary>
    public string Code { get; }

    /// <summary>
    /// Holds the command text, or the label or "&lt;raw&gt;" for raw payloads, so payload content
    /// never lands here. It is null for port-level failures raised with no command.
    /// </summary>
    public string? Command { get; }

    public AtErrorKind Kind { get; }

    /// <summary>The numeric part of <c>+CMS ERROR: nnn</c> / <c>+CME ERROR: nnn</c>, when that was the cause.</summary>
    public int? AtCode { get; }

    /// <summary>Lines the module produced before giving up (diagnostics only).</summary>
    public IReadOnlyList<string> Lines { get; }
}
