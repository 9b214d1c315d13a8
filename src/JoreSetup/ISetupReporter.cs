using System;

namespace JoreSetup
{
    /// <summary>Where SetupEngine reports progress. The engine may call it from any thread.</summary>
    public interface ISetupReporter
    {
        void Step(StepId id, StepState state, string detail, double? fraction, string? note = null);
        void Overall(double fraction, TimeSpan? timeLeft);
        void ConnectionLost(int attempt, int secondsLeft, long keptBytes);
        void ConnectionBack();
        void Log(string line);
    }
}
