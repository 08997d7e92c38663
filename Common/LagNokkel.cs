/*
 * Derives a short key from an e-mail address: it wraps the address in a fixed prefix and suffix,
 * hashes it with SHA-1, hex-encodes in upper case and groups the first 16 of the 40 digits as
 * XXXX-XXXX-XXXX-XXXX.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Common
{
  public static class LagNokkel
  {
    public static string LagNokkelBasertPaMail(string email)
    {
      var hasher = new SHA1Managed();

      var md5InputBytes = System.Text.Encoding.ASCII.GetBytes("KEY_SALT_PREFIX_PLACEHOLDER" + email + "KEY_SALT_SUFFIX_PLACEHOLDER");
      var md5Bytes = hasher.ComputeHash(md5InputBytes);

      var hash = ByteArrayToString(md5Bytes).ToUpper();
      return hash.Substring(0, 4) + "-" + hash.Substring(4, 4) + "-" + hash.Substring(8, 4) + "-" +
             hash.Substring(12, 4);
    }

    /// <summary>
    /// Two lowercase hex digits per byte, so a 20-byte SHA-1 digest gives 40 characters.
    /// </summary>
    private static string ByteArrayToString(byte[] ba)
    {
      var hex = new StringBuilder(ba.Length * 2);
      foreach (var b in ba)
        hex.AppendFormat("{0:x2}", b);
      return hex.ToString();
    }

  }
}
