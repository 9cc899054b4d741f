/*
 * Models versioned terms and privacy texts and a receipt of which hashed versions were accepted,
 * and when.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenmeVik.Application.Software
{
    public sealed record LegalDocuments(string Version, string Terms, string Privacy)
    {
        public string TermsHash => Hash(Terms);
        public string PrivacyHash => Hash(Privacy);
        /// <summary>
        /// Convert.ToHexString yields uppercase hex: 64 characters for the 32 hash bytes.
        /// </summary>
        static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public sealed record ConsentReceipt(string Version, string TermsHash, string PrivacyHash, DateTimeOffset AcceptedUtc);
}
