/*
 * Helper returning the Base64 SHA-256 digest of a file, used for the invoice hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ConsoleApp1
{
    class tools
    {

        public static string ComputeSha256(string filePath)
        {
            try
            {
                FileStream fs = new FileStream(filePath, FileMode.Open);
                fs.Position = 0;

                SHA256 shaM = new SHA256Managed();

                // A 32-byte digest always gives 44 Base64 characters.
                string sha = Convert.ToBase64String(shaM.ComputeHash(fs));

                fs.Close();

                return sha;
            }
            catch (Exception)
            {
                // Any error, such as a missing file, gives an empty string instead of an
                // exception.
                return string.Empty;
            }

        }
    }
}
