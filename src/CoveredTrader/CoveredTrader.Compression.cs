/*
 * Unpacks Base64-encoded GZip data into a UTF-8 string, returning an empty string and passing the
 * exception text to Log when decoding or decompression fails, and releases the form's designer
 * components on disposal.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {

        #region 圧縮文字列の解凍


        //  圧縮文字列の解凍
        public string Decompress(string value)
        {
            // Stays empty unless every step succeeds, so bad input yields "" rather than an
            // exception.
            string retStr = string.Empty;

            try
            {
                // Null or non-Base64 input throws here and is caught below.
                byte[] bs = Convert.FromBase64String(value);
                using (MemoryStream outputStream = new MemoryStream())
                {
                    using (MemoryStream mStream = new MemoryStream(bs))
                    {
                        using (System.IO.Compression.GZipStream decompressionStream = new System.IO.Compression.GZipStream(mStream, System.IO.Compression.CompressionMode.Decompress))
                        {
                            byte[] buffer = new byte[4096];
                            int size = 0;
                            // Read returns 0 only at the end of the data, so output of any length
                            // is copied in 4096-byte chunks.
                            while ((size = decompressionStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                outputStream.Write(buffer, 0, size);
                            }
                        }
                    }

                    // ToArray returns only the bytes written, not unused buffer capacity.
                    retStr = Encoding.UTF8.GetString(outputStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                Log("Decompress Error: " + ex.ToString());
            }

            return retStr;
        }
        #endregion


        //  フォームの標準メソッド
        protected override void Dispose(bool disposing)
        {
            // components is null when the form holds no designer components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
