/*
 * Turns one hierarchy node into the texts and style keys the panel draws for its row. Build first
 * asks ProjectRowStateResolver for the node's full flag set and reduces it to a single identity
 * flag. A switch on that identity fills in the primary text, detail text and tooltip, and later
 * steps supply whatever is still missing. Duplicate-definition and inside-IP sentences are then
 * appended to the tooltip. The resolver turns the same state into the glyph, label, severity and
 * foreground keys. FileNameOf supplies the file-name fallbacks used throughout.
 */
using System;
using System.IO;
using System.Linq;

namespace TalnoLor;

/// <summary>
/// Builds the full presentation for one project row from the node and the
/// context the panel has (selected top, support role, compilation role).
/// </summary>
internal static class ProjectRowPresentationBuilder
{
    /// <summary>
    /// The optional arguments only matter for support-role rows, except topModuleName, which only
    /// names the root in the Inactive tooltip.
    /// </summary>
    public static ProjectRowPresentation Build(
        RtlProjectHierarchyNode node,
        bool isTopModule,
        string? topModuleName = null,
        string? supportRole = null,
        bool includeOnlyFragment = false,
        (RtlCompilationRole Role, bool IsDirectSource, int DirectSourceCount)? compilationRole = null)
    {
        // isTopModule wins over every other node fact, so a top module that is also a missing file
        // still resolves to TopModule.
        var state = ProjectRowStateResolver.Resolve(node, isTopModule);
        // The switch must see one flag rather than the combined state: for example, Missing|Error
        // reduces to Missing, and a duplicate Normal row reduces to Normal and goes to the default
        // branch.
        var identity = ProjectRowStateResolver.IdentityOf(state);

        // A null left here means "not decided yet"; the fallbacks after the switch fill in primary
        // and tooltip only when they are still null.
        string? primary = null;
        string? type = null;
        string? detail = null;
        string? tooltip = null;

        switch (identity)
        {
            case ProjectRowState.Missing:
                // Missing rows have no readable content, so the row is named by its path; the
                // literal appears only when FilePath is null, empty or rejected by
                // Path.GetFileName.
                primary = FileNameOf(node.FilePath) ?? "(unknown)";
                tooltip = $"{node.FilePath}\n"
                    + "File was moved or no longer exists.\n"
                    + "Right-click to remove it from the project, or restore the file at this path and refresh the hierarchy.";
                break;

            case ProjectRowState.SupportRoleFile:
                primary = FileNameOf(node.FilePath) ?? node.ModuleName;
                string? role = supportRole;
                // The role is taken from the first source present: an explicit supportRole, then
                // the include-only "task file", then a described compilation role, and finally
                // "include file".
                role ??= includeOnlyFragment
                    ? "task file"
                    : compilationRole is { } c
                        ? RtlProjectCompilationUnits.DescribeRole(c.Role, c.IsDirectSource, c.DirectSourceCount)
                        : "include file";
                detail = role;
                // The tooltip follows the same order as the role, but it also tells a Standalone
                // compilation role apart from any other role, and only the Standalone and fragment
                // texts offer the opposite right-click choice.
                tooltip = supportRole != null
                    ? $"{node.FilePath}\nAn FPGA project {supportRole}. " +
                      "It is tracked by the project, saved and reloaded with it, and opens normally in the editor - but it is never parsed as HDL and never takes part in the module hierarchy."
                    : includeOnlyFragment
                    ? $"{node.FilePath}\nA Verilog task file. It is `included inside a module by a project source and is analysed there; it is never parsed on its own and never declares a design unit."
                    : compilationRole is { Role: RtlCompilationRole.Standalone }
                        ? $"{node.FilePath}\nAnalyzed as a standalone source: its own compilation unit, with a fresh macro and directive state. " +
                          "Right-click to analyze it as an include fragment instead."
                    : compilationRole.HasValue
                        ? $"{node.FilePath}\nAn include fragment. It is analyzed inside each project source that `includes it - with that source's macros and directives in force - and is never parsed on its own. " +
                          "Right-click to analyze it as a standalone source instead."
                    : $"{node.FilePath}\nAn include/header file. It is available to every project source that `includes it, following the project's include search order, and is never expected to be instantiated as a design unit.";
                break;

            case ProjectRowState.TestFile:
                primary = FileNameOf(node.FilePath) ?? node.ModuleName;
                detail = string.IsNullOrEmpty(node.ModuleName) ? null : $"module {node.ModuleName}";
                tooltip = $"{node.FilePath}\n"
                       + "A test file. It is intentionally not reachable from the selected top module, "
                       + "so no unused-module warning is reported for it. "
                       + "Right-click and choose \"Not a Test File\" if this is a design source.";
                break;

            case ProjectRowState.SupportedFile:
                primary = FileNameOf(node.FilePath) ?? node.ModuleName;
                detail = string.IsNullOrEmpty(node.ModuleName) ? null : $"module {node.ModuleName}";
                tooltip = $"{node.FilePath}\n"
                       + "A supported file. It is classified here for organisation only: it stays a normal "
                       + "project member and is analysed like any other file of its type. Right-click and "
                       + "choose \"Not a Supported File\" to return it to its usual place, or "
                       + "\"Mark as Test File\" to move it to Test Files.";
                break;

            case ProjectRowState.Inactive:
            {
                primary = FileNameOf(node.FilePath) ?? node.ModuleName;
                detail = string.IsNullOrEmpty(node.ModuleName) ? null : $"module {node.ModuleName}";
                // This falls back to generic wording when no top name was passed or the name is
                // empty.
                var top = string.IsNullOrEmpty(topModuleName) ? "the selected top module" : topModuleName;
                tooltip = $"This file is included in the project but is not part of the active design rooted at '{top}'. "
                       + "Right-click to remove it from the project (the file stays on disk), "
                       + "connect it to the design, or mark it library-only if it is intentional.";
                break;
            }

            // This guarded case has to come before the plain Unresolved case further down: group
            // header rows take this branch, and any other Unresolved row falls through to the
            // short message.
            case ProjectRowState.Unresolved when node.IsUnresolvedModuleGroup:
                // A grouped unresolved module: name and count in the row,
                // all detail in the tooltip.
                primary = node.ModuleName;
                // The count selects the noun's number, for example 1 gives "1 reference" and 3
                // gives "3 references".
                detail = node.UnresolvedReferenceCount == 1
                    ? "1 reference"
                    : $"{node.UnresolvedReferenceCount} references";
                tooltip =
                    $"No project file declares a module named '{node.ModuleName}'.\n" +
                    $"Add the file that declares it to the project, or fix the module type name. " +
                    $"Expand this entry to jump to each instantiation.";
                break;

            case ProjectRowState.UnresolvedReference:
            {
                // An instance row is named by its instance name if it has one, otherwise by the
                // file holding the instantiation, otherwise "(unknown)".
                primary = !string.IsNullOrEmpty(node.InstanceName)
                    ? node.InstanceName
                    : (FileNameOf(node.InstanceFilePath) ?? "(unknown)");
                // This gives a file:line locator such as "top.v:42"; a null path still produces
                // "(unknown):42".
                detail = $"{FileNameOf(node.InstanceFilePath) ?? "(unknown)"}:{node.InstanceLine}";
                tooltip = $"{node.InstanceFilePath}:{node.InstanceLine}\n" +
                          $"Instantiates the missing module '{node.ModuleName}'.";
                break;
            }

            // IP group headers reuse UnresolvedReferenceCount as their instance count; instance
            // rows of IP components fall to the unguarded IpComponent case below.
            case ProjectRowState.IpComponent when node.IsIpComponentGroup:
                // Grouped under the "IP Components" section header: name and a
                // plain count read better than one row per instance.
                primary = node.ModuleName;
                detail = node.UnresolvedReferenceCount == 1
                    ? "1 instance"
                    : $"{node.UnresolvedReferenceCount} instances";
                tooltip = $"'{node.ModuleName}' is marked as an IP component: its internals are treated " +
                          $"as a black box, it is not reported as missing, and its implementation is not " +
                          $"analysed while that setting is on. Right-click and choose " +
                          $"\"Remove IP Component Designation\" to treat it as ordinary RTL again.";
                break;

            case ProjectRowState.IpComponentReference:
            {
                primary = !string.IsNullOrEmpty(node.InstanceName)
                    ? node.InstanceName
                    : (FileNameOf(node.InstanceFilePath) ?? "(unknown)");
                detail = $"{FileNameOf(node.InstanceFilePath) ?? "(unknown)"}:{node.InstanceLine}";
                tooltip = $"{node.InstanceFilePath}:{node.InstanceLine}\n" +
                          $"Instantiates the IP component '{node.ModuleName}'.";
                break;
            }

            // No primary text is set here, so the fallback below names the row by instance name
            // and module type.
            case ProjectRowState.IpComponent:
                // An instance of an IP component. Its tooltip says whether
                // this project holds its source or implements it elsewhere.
                tooltip = node.FilePath != null
                    ? $"'{node.ModuleName}' is marked as an IP component: its source is part of the " +
                      $"design, but only its interface is analysed while that setting is on."
                    : $"'{node.ModuleName}' is marked as an IP component and is implemented outside " +
                      $"this project, so the hierarchy stops here.";
                break;

            case ProjectRowState.Circular:
                tooltip = $"Module '{node.ModuleName}' re-enters its own instantiation chain.";
                break;

            case ProjectRowState.LibraryOnly:
                tooltip = $"Module '{node.ModuleName}' is marked library-only, " +
                          $"so disconnected-module warnings are suppressed for it. " +
                          $"Right-click the file in the folder tree and choose " +
                          $"\"Unmark as Library-Only\" if you want it flagged again.";
                break;

            case ProjectRowState.Disconnected:
                tooltip = $"Module '{node.ModuleName}' is not reachable from the active design top. " +
                          $"{AppInfo.ProductName} could not find an instantiation path from the project's top module " +
                          $"to '{node.ModuleName}'. Connect it through an instance, change the selected " +
                          $"top, or mark its file as library-only (right-click the file in the folder tree) " +
                          $"if this is intentional - e.g. a library module or a testbench named without " +
                          $"the tb_/_tb convention.";
                break;

            case ProjectRowState.TopModule:
                tooltip = $"'{node.ModuleName}' is the project's selected top module.";
                break;

            case ProjectRowState.Unresolved:
                tooltip = $"No project file declares a module named '{node.ModuleName}'.";
                break;

            // Normal rows, and any identity without a case, keep every text null and depend
            // completely on the fallbacks.
            default:
                break;
        }

        // Hierarchy module rows: display text is InstanceName when present,
        // else ModuleName, with ModuleName as the type text. Rows whose
        // primary text was set above stay as they are.
        if (primary == null && !string.IsNullOrEmpty(node.InstanceName))
        {
            // Module type becomes the type text only alongside an instance name, so instance "u0"
            // of module "fifo" displays as "u0 : fifo".
            primary = node.InstanceName;
            type = node.ModuleName;
        }

        if (primary == null)
        {
            // ModuleName may itself be null or empty here; the constructor call below replaces
            // that with "(unnamed)".
            primary = node.ModuleName;
        }

        // No specific message yet -> softest useful one.
        if (tooltip == null && node.FilePath != null)
        {
            tooltip = node.Line > 0
                ? $"{node.FilePath}:{node.Line}"
                : node.FilePath;
        }

        // Ambiguity and IP membership are independent facts, so they are
        // composed as separate sentences under the identity message rather
        // than replacing it.
        if (state.HasFlag(ProjectRowState.DuplicateDefinition))
        {
            // Resolve sets DuplicateDefinition only when AllDefinitions has more than one entry,
            // and that list's count is what is reported here.
            var duplicate = $"Module '{node.ModuleName}' is declared {node.AllDefinitions!.Count} times. " +
                            node.SelectionReason!;
            // A blank line separates the added sentence from any identity message, and the
            // sentence becomes the whole tooltip if there was none.
            tooltip = tooltip != null ? $"{tooltip}\n\n{duplicate}" : duplicate;
        }

        // The flag alone is not enough; the sentence is added only when the enclosing component's
        // name is known.
        if (state.HasFlag(ProjectRowState.InsideIpComponent) &&
            node.EnclosingIpComponent is { } enclosing)
        {
            var inside = $"Inside the IP component '{enclosing}' in this hierarchy - part of its black box here.";
            tooltip = tooltip != null ? $"{tooltip}\n\n{inside}" : inside;
        }

        // Empty type and detail strings are turned into null so DisplayLine never shows a dangling
        // " : " and consumers test a single empty case.
        return new ProjectRowPresentation(
            PrimaryText: string.IsNullOrEmpty(primary) ? "(unnamed)" : primary,
            TypeText: string.IsNullOrEmpty(type) ? null : type,
            DetailText: string.IsNullOrEmpty(detail) ? null : detail,
            StatusGlyphKey: ProjectRowStateResolver.StatusGlyphKeyFor(state),
            StatusLabel: ProjectRowStateResolver.StatusLabelFor(state),
            State: state,
            Severity: ProjectRowStateResolver.SeverityOf(state),
            ForegroundKey: ProjectRowStateResolver.ForegroundKeyFor(state),
            Tooltip: tooltip
        );
    }

    /// <summary>
    /// Returns null for a null or empty path, which lets callers chain a fallback with ??.
    /// </summary>
    private static string? FileNameOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
