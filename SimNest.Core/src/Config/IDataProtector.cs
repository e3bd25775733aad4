/*
 * A pair of string transforms for secrets on disk, where Unprotect takes what Protect produced.
 */
namespace SimNest.Core.Config
{
    /// <summary>
    /// 密钥落盘保护的接口。
    /// </summary>
    public interface IDataProtector
    {
        string Protect(string plaintext);
        string Unprotect(string ciphertext);
    }
}
