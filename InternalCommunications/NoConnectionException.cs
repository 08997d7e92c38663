using System;

namespace InternalCommunications
{
    /// <summary>
    /// The other machine answered, but refused to hand over its state (it is not set for remote
    /// control).
    /// </summary>
    public class NoConnectionException : Exception
    {
        public NoConnectionException(string message) : base(message)
        {
        }
    }
}
