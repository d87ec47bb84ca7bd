/*
 * Enumerations that describe static analysis of HDL code: what kind of run it is, how it was
 * started, its scope, its stages and progress, how it ended, and why each project file was
 * analyzed, excluded or blocked. The only type here that is not a plain enum is
 * ProjectAnalysisStages, a flags set of project stages.
 */
using System;

namespace TalnoLor.Analysis;

internal enum AnalysisFeature
{
    StaticAnalysis
}

internal enum AnalysisKind
{
    ActiveFile,
    Project
}

internal enum AnalysisOutcome
{
    Running,
    Completed,
    Cancelled,
    Failed
}

internal enum AnalysisScope
{
    CurrentFile,
    ActiveProject
}

/// <summary>Why a file is, or is not, part of an analysis scope.</summary>
internal enum AnalysisScopeFileReason
{
    ActiveHierarchy,
    ModuleDependency,
    LibraryDependency,
    IncludeDependency,
    TestFile,
    SupportedFile,
    SharedDesignContent,
    NoActiveDesign,
    UnreferencedOutOfScope,
    UnreferencedMigration,
    StandardLibrary,
    UnreferencedIncludeFile,
    ConstraintAnalysis,
    NotHdlAnalysis,
    Readme,
    ProjectReport
}

/// <summary>Progress stage of a running analysis.</summary>
internal enum AnalysisStage
{
    Preparing,
    LoadingSource,
    Preprocessing,
    Parsing,
    ResolvingSymbols,
    Elaborating,
    RunningProjectChecks,
    FinalizingDiagnostics,
    /// <summary>
    /// The last three stages have the same names as the Completed, Cancelled and Failed outcomes of
    /// AnalysisOutcome.
    /// </summary>
    Completed,
    Cancelled,
    Failed
}

internal enum AnalysisTrigger
{
    Manual,
    Automatic
}

internal enum ProjectAnalysisMode
{
    Check,
    Hierarchy,
    ModuleIndex
}

internal enum ProjectAnalysisScopeReason
{
    AnalysisSetRetainedRisky,
    ActiveDesignClosure,
    NoActiveDesignRoot,
    OutsideDesignAllowed,
    WholeProjectRequired,
    DesignIndexStale,
    NoDesignIndex
}

/// <summary>
/// Pending is a third state next to Unrestricted and Restricted, so code that reads this value
/// cannot treat it as a yes-or-no restriction.
/// </summary>
internal enum ProjectAnalysisScopeState
{
    Unrestricted,
    Restricted,
    Pending
}

/// <summary>
/// Each value is a distinct power of two, so stages combine: ModuleIndex | Hierarchy is 3, all
/// three are 7, and None (0) means no stage.
/// </summary>
[Flags]
internal enum ProjectAnalysisStages
{
    None = 0,
    ModuleIndex = 1,
    Hierarchy = 2,
    Diagnostics = 4
}

/// <summary>Analysis state of one project file.</summary>
internal enum ProjectFileAnalysisState
{
    Analyzed,
    DuplicateEntry,
    MissingOnDisk,
    Blocked,
    Unsupported,
    TooLarge,
    Unreadable,
    ExcludedSupportRole,
    ExcludedVhdl,
    ExcludedNotInActiveDesign,
    ExcludedIncludeFragment
}
