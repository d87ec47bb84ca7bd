namespace TalnoLor.Analysis
{
    /// <summary>
    /// The single choke point that decides whether an analysis feature is allowed to run. Every
    /// caller asks here; none may check an entitlement privately or branch on a
    /// "subscription plan". Today the in-code fallback grants everything, so behaviour is
    /// unchanged; entitlement policy can later become a table/server value without reworking
    /// callers.
    ///
    /// This class must stay free of WPF references (Services/Analysis boundary): the UI layer
    /// reads IsEnabled(...) to hide or disable Run buttons, but never decides entitlements itself.
    /// </summary>
    internal sealed class AnalysisEntitlements
    {
        /// <summary>
        /// Private, so Unrestricted is the only instance. IsEnabled ignores its argument and
        /// returns true, so every feature value is allowed, whether or not it is declared.
        /// </summary>
        private AnalysisEntitlements()
        {
        }

        /// <summary>In-code fallback policy: every analysis feature is available.</summary>
        public static AnalysisEntitlements Unrestricted { get; } = new();

        /// <summary>Whether the feature may run. The only question callers ask.</summary>
        public bool IsEnabled(AnalysisFeature feature) => true;
    }
}
