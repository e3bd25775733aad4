/*
 * Separates the ways an AT command can fail: a bare ERROR, CMS or CME errors, a timeout, or a
 * closed channel.
 */
namespace SimNest.Core.At
{
    /// <summary>这条回执是怎么没成的。上报时要按种类区分,不能一律 modem_error。</summary>
    public enum AtErrorKind
    {
        /// <summary>
        /// As the first member, None is the value default(AtErrorKind) gives.
        /// </summary>
        None,
        /// <summary>模块直接回了 ERROR,没给原因。</summary>
        Error,
        /// <summary>+CMS ERROR:短信/网络侧的话。</summary>
        Cms,
        /// <summary>+CME ERROR:ME 侧的话,多半是没卡/没网/PIN。</summary>
        Cme,
        /// <summary>没等到终态。不等于模块没发起,只能说明我们没等到 —— 别以为没发出去。</summary>
        Timeout,
        /// <summary>通道关了或传输坏了。</summary>
        Closed,
    }
}
