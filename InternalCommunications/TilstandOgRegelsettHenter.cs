using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using CommonConfig;

namespace InternalCommunications
{
    public static class TilstandOgRegelsettHenter
    {
        /// <summary>
        /// Fetches another machine's state, rules and settings strings from its TilstandServer. A
        /// bad host name throws a FormatException, a refusing answer a NoConnectionException, and a
        /// body that does not decrypt with passord a CryptographicException.
        /// </summary>
        public static Tuple<string, string, string> HentTilstandOgRegelsett(string hostname, int portNr, string passord, TimeSpan timeout, string mappe)
        {
            var uri = new Uri("http://" + hostname + ":" + portNr + "/" + (mappe ?? UrlFolders.InternTilstandFolder) + "/");
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = (int)timeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;

            string svar;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    svar = reader.ReadToEnd();
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse refusal)
            {
                throw new NoConnectionException(hostname + " answered " + (int)refusal.StatusCode);
            }

            var deler = Encryption.UnescapeAndDecrypt(svar, passord).Split(new[] { TilstandServer.Skilletegn }, StringSplitOptions.None);
            if (deler.Length != 3)
                throw new CryptographicException("The answer from " + hostname + " does not decrypt with this password");
            return Tuple.Create(deler[0], deler[1], deler[2]);
        }
    }
}
