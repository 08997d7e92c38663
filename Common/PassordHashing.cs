using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Common
{
  /// <summary>
  /// Lager og sjekker hashede passord.
  /// </summary>
  public static class PassordHashing
  {
    // salt size must be at least 8 bytes, we will use 16 bytes
    private const int _saltLengde = 16;


    // Returns a 36-byte hashed password (base 64), first 16 bytes are the salt, remaining 20 are the hash
    public static string LagHash(string passord)
    {
      // generate a random salt for this password
      byte[] salt = new byte[_saltLengde];
      // A new random salt per call, so hashing the same password twice gives different strings.
      new RNGCryptoServiceProvider().GetBytes(salt);

      // derive a 20-byte key from password and salt
      Rfc2898DeriveBytes hashingAlgorithm = new Rfc2898DeriveBytes(passord, salt, 10000);

      // encode salt + key as string
      byte[] key = hashingAlgorithm.GetBytes(20);
      // Layout is 16 salt bytes then 20 key bytes; SjekkPassord relies on these offsets and the
      // 10000 iterations.
      byte[] saltAndKey = new byte[36];
      Array.Copy(salt, 0, saltAndKey, 0, _saltLengde);
      Array.Copy(key, 0, saltAndKey, _saltLengde, 20);

      return Convert.ToBase64String(saltAndKey);
    }

    // hashedPassord is the result of calling LagHash
    public static bool SjekkPassord(string passord, string hashedPassord)
    {
      // Bad base64 or a too-short stored value throws inside the try and counts as a wrong
      // password.
      try
      {
        // extract salt + key
        byte[] saltAndKey = Convert.FromBase64String(hashedPassord);

        // extract salt
        byte[] salt = new byte[_saltLengde];
        Array.Copy(saltAndKey, 0, salt, 0, _saltLengde);

        // derive a 20-byte key from the incoming password and the retrieved salt
        Rfc2898DeriveBytes hashingAlgorithm = new Rfc2898DeriveBytes(passord, salt, 10000);
        byte[] key = hashingAlgorithm.GetBytes(20);

        // compare result with stored key
        for (int i = 0; i < 20; i++)
          if (saltAndKey[i + _saltLengde] != key[i])
            return false;

        return true;
      }
      catch(Exception)
      {
        return false;
      }
    }
  }
}
