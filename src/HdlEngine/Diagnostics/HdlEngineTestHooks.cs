namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>Deterministic fault injection for the engine's internal-error
/// boundaries. A test that merely waits for the debounce to fire proves only
/// event wiring; setting <see cref="FaultInjector"/> proves the boundary
/// itself converts a thrown exception into a raised event.</summary>
internal static class HdlEngineTestHooks
{
    /// <summary>
    /// This field is static and shared by every test, so a test that sets it must clear it
    /// afterwards or later tests inherit the fault.
    /// </summary>
    internal static Action? FaultInjector;
    internal static Exception? LastBoundaryException;
}
