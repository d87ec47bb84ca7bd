namespace TalnoLor;

/// <summary>Known project state for one module/interface instance reference.</summary>
internal enum RtlModuleClassification
{
    /// <summary>
    /// Resolved is the zero value.
    /// </summary>
    Resolved,
    IpComponent,
    Unresolved
}
