// Stand-in for the encryption client (RemoteEncrypt) that the licence login calls: it turns the
// user ID and the system code into the text sent in the Certificate message. It decodes nothing.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RemoteEncrypt
{
    public class RemoteEncrypt
    {
        /// <summary>
        /// Returns the SHA-256 of "id|systemCode" as Base64, so the same ID and system code always
        /// give the same text and any change in either gives another.
        /// </summary>
        public async Task<string> Remote(string id, string systemCode)
        {
            return await Task.Run(() =>
            {
                using (var sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}|{1}", id, systemCode))));
                }
            });
        }
    }
}
