/*
 * Implements IDataProtector as an identity: Protect and Unprotect return their input unchanged, so
 * a token saved through ConfigStore with it lands in the file as entered.
 */
namespace SimNest.Core.Config
{
    /// <summary>
    /// Explicit &quot;don't protect&quot; <see cref="IDataProtector"/> for tests and non-Windows previews —
    /// deliberately a plain name to make an *accidental* use in a real install obvious in review.
    /// </summary>
    public sealed class PlaintextProtector : IDataProtector
    {
        public string Protect(string plaintext)
        {
            return plaintext;
        }

        public string Unprotect(string ciphertext)
        {
            return ciphertext;
        }
    }
}
