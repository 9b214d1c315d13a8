namespace JoreSetup
{
    /// <summary>The four steps of an install, one row each on the install page.</summary>
    public enum StepId { Launcher, GameFiles, Unpack, Shortcuts }
}
