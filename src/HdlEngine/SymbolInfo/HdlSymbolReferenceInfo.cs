/*
 * Immutable record holding one symbol reference's location, labels, scope and optional metadata.
 */
using TalnoLor.HdlEngine.Analysis;
namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// Only the first four values are required; the rest default to a Read kind, no owner block and
/// empty strings.
/// </summary>
internal sealed record HdlSymbolReferenceInfo(
    HdlSymbolLocation Location,
    string KindLabel,
    bool? IsWrite,
    string ScopePath,
    HdlReferenceKind Kind = HdlReferenceKind.Read,
    HdlReferenceForm Form = HdlReferenceForm.Unspecified,
    HdlSymbolLocation? OwnerBlock = null,
    string OwnerBlockKeyword = "",
    HdlDriverEvidence DriverEvidence = HdlDriverEvidence.NotApplicable,
    string ConnectedModuleType = "");
