using System;

namespace JoreSetup
{
    /// <summary>A setup error whose message is shown to the player as it is.</summary>
    public class SetupException : Exception
    {
        public SetupException(string message) : base(message) { }
    }
}
