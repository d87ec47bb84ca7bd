using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor.Inspector;

/// <summary>Words the Inspector uses for how a reference drives its signal.</summary>
internal static class InspectorReferenceText
{
    /// <summary>The kind of driver a write is, or null when the analysis did not record one.</summary>
    public static string? DriverFormLabel(HdlReferenceForm form) => form switch
    {
        HdlReferenceForm.ContinuousAssignment => "continuous assignment",
        HdlReferenceForm.ProceduralAssignment => "procedural assignment",
        HdlReferenceForm.PortConnection => "output port connection",
        HdlReferenceForm.GatePrimitive => "gate primitive output",
        HdlReferenceForm.ProceduralContinuousAssignment => "procedural continuous assignment",
        _ => null,
    };
}
