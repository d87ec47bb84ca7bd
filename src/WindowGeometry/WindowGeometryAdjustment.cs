using System.Text.Json;

namespace TalnoLor.WindowGeometry
{
    /// <summary>Why a window placement needed adjustment at apply time.</summary>
    internal enum WindowGeometryAdjustment
    {
        /// <summary>
        /// None means the placement was applied as stored.
        /// </summary>
        None,
        GrownToMinimumSize,
        ShrunkToFitMonitor,
        MovedOntoMonitor,
        RelocatedToPrimary,
        NoTopologyAvailable,
    }
}
