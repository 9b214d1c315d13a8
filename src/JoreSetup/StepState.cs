/*
 * A step waits, becomes active, then ends done or failed.
 */
namespace JoreSetup
{
    public enum StepState { Waiting, Active, Done, Failed }
}
