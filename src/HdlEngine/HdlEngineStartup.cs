/*
 * Engine startup outcome; zero is Succeeded, others name the failing step.
 */
namespace TalnoLor.HdlEngine;

internal enum HdlEngineStartupStatus
{
    Succeeded,
    RuleRegistryFailed,
    GrammarRegistryFailed,
    ValidationFailed,
}
