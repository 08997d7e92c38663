/*
 * Exception carrying the user name, thrown by the rule set when that user is missing or inactive.
 */
using System;

namespace Common.Regler
{
    public class UkjentBrukerException : Exception
    {
        public UkjentBrukerException(string bruker)
        {
            Bruker = bruker;
        }

        public string Bruker { get; private set; }
    }
}
