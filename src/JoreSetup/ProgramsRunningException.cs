namespace JoreSetup
{
    /// <summary>Programs from the install folder are running; the silent install exits with 3.</summary>
    public sealed class ProgramsRunningException : SetupException
    {
        public ProgramsRunningException(string message) : base(message) { }
    }
}
