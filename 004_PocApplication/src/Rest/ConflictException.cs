using System;

namespace PocApplication.Rest
{
    /// <summary>The server answered 409 Conflict to a JSON POST.</summary>
    public class ConflictException : Exception
    {
        public ConflictException(string message) : base(message) { }
    }
}
