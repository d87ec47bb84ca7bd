/*
 * Builds the Design Inspector panel from the current `_inspectorSnapshot` and handles what happens
 * when a user activates a row in it. `RenderDesignInspector` is the rendering entry point. It sets
 * which parts of the panel are visible, then fills the header, the action buttons, the overview
 * sections and the connectivity, reference and trace views. Row activation, copy and link buttons
 * all lead to `NavigateFromInspector`, the clipboard or a toolbar status message.
 * `NavigateFromInspector` raises `_inspectorNavigationInProgress` for the length of the
 * `NavigateToSource` call and stops `_inspectorFollowTimer` afterwards. Symbol lookups by name
 * search the active tab's symbol index and act only on exactly one match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TalnoLor.Inspector;

namespace TalnoLor;

public partial class MainWindow
{
    /// <summary>
    /// Picks an action from the runtime type of the row, and the first matching case wins. For
    /// example, a fact row that has a navigable link is opened even if it could also be copied.
    /// Header, note, arrow, group and transition rows, and null, are ignored without a message. Any
    /// unlisted row type gets the "no source location" status.
    /// </summary>
    internal void ActivateInspectorRow(object row)
    {
        switch (row)
        {
            // A reference row whose `Link` is null matches no case and falls through to `default`,
            // which shows a status message.
            case InspectorReferenceListRow rr when rr.Reference.Link != null:
                InspectorSourceLink target = rr.Reference.Link;
                // `target` is passed by `ref`, so relocation can replace the link before
                // navigating. If relocation reports false, this method shows nothing.
                if (TryRelocateReference(rr.Reference, ref target))
                {
                    NavigateFromInspector(target);
                }
                break;
            case InspectorPortMappingListRow mr:
                // Port mappings try the connection span first and then the port declaration. A
                // message appears only when neither link is navigable.
                InspectorSourceLink spanLink = mr.Mapping.ConnectionLink;
                if (spanLink is { IsNavigable: true })
                {
                    NavigateFromInspector(spanLink);
                }
                else
                {
                    InspectorSourceLink declarationLink = mr.Mapping.PortDeclarationLink;
                    if (declarationLink is { IsNavigable: true })
                    {
                        NavigateFromInspector(declarationLink);
                    }
                    else
                    {
                        ShowToolbarStatus("No source location is recorded for this port connection.", null, 3.5);
                    }
                }
                break;
            // Instance and diagnostic links are checked only for null here.
            // `NavigateFromInspector` itself rejects a link that is not navigable and reports it.
            case InspectorInstanceListRow ir when ir.Instance.Site != null:
                NavigateFromInspector(ir.Instance.Site);
                break;
            case InspectorDiagnosticListRow dr when dr.Diagnostic.Link != null:
                NavigateFromInspector(dr.Diagnostic.Link);
                break;
            case InspectorFactRow fact when fact.Link is { IsNavigable: true }:
                NavigateFromInspector(fact.Link);
                break;
            // This case is reached only when a fact row's link is missing or not navigable. A fact
            // row that can neither navigate nor copy falls through to `default`.
            case InspectorFactRow fact when fact.CanCopy:
                CopyInspectorRow(fact);
                break;
            case InspectorPortRow port when port.Summary.Link is { IsNavigable: true }:
                NavigateFromInspector(port.Summary.Link);
                break;
            // This bare type pattern catches every port row whose summary link failed the
            // navigable test above. The same pattern is repeated below for the trace list, trace
            // node and trace tree rows.
            case InspectorPortRow:
                ShowToolbarStatus("This row has no source location to open.", null, 3.5);
                break;
            case InspectorTraceListRow tr when tr.Step.Link is { IsNavigable: true }:
                NavigateFromInspector(tr.Step.Link);
                break;
            case InspectorTraceListRow:
                ShowToolbarStatus("This row has no source location to open.", null, 3.5);
                break;
            case InspectorTraceNodeRow nodeRow when nodeRow.Link is { IsNavigable: true }:
                NavigateFromInspector(nodeRow.Link);
                break;
            case InspectorTraceNodeRow:
                ShowToolbarStatus("This row has no source location to open.", null, 3.5);
                break;
            case InspectorTraceTreeRow treeRow when treeRow.Link is { IsNavigable: true }:
                NavigateFromInspector(treeRow.Link);
                break;
            case InspectorTraceTreeRow:
                ShowToolbarStatus("This row has no source location to open.", null, 3.5);
                break;
            // These rows are structural or purely informational, so activating them does nothing
            // and shows no message.
            case InspectorHeaderRow:
            case InspectorNoteRow:
            case InspectorTraceArrowRow:
            case InspectorTraceGroupRow:
            case InspectorTraceTransitionRow:
            case null:
                break;
            default:
                ShowToolbarStatus("This row has no source location to open.", null, 3.5);
                break;
        }
    }

    /// <summary>
    /// Takes the text from each row type's `CopyText`, except diagnostic rows, which copy their
    /// `Message`. Row types not listed yield null.
    /// </summary>
    internal void CopyInspectorRow(object row)
    {
        string? text = row switch
        {
            InspectorFactRow f => f.CopyText,
            InspectorReferenceListRow rr => rr.Reference.CopyText,
            InspectorPortMappingListRow mr => mr.Mapping.CopyText,
            InspectorInstanceListRow ir => ir.Instance.CopyText,
            InspectorDiagnosticListRow dr => dr.Diagnostic.Message,
            InspectorPortRow pr => pr.Summary.CopyText,
            InspectorTraceListRow tr => tr.Step.CopyText,
            InspectorTraceNodeRow nr => nr.CopyText,
            InspectorTraceTreeRow tr => tr.CopyText,
            _ => null
        };

        // Null and empty text are treated the same: nothing is put on the clipboard.
        if (string.IsNullOrEmpty(text))
        {
            ShowToolbarStatus("There is nothing to copy from this row.", null, 3.5);
            return;
        }

        // When `TrySetClipboardText` fails, this method returns without the success message and
        // adds no message of its own.
        if (!TrySetClipboardText(text))
        {
            return;
        }

        ShowToolbarStatus("Copied to the clipboard.", null, 3.5);
    }

    /// <summary>
    /// Inspects a symbol only when three things hold: the connection names a symbol, the active tab
    /// has an analyzed symbol index, and that index holds exactly one matching declaration.
    /// </summary>
    internal void InspectConnectedSymbol(InspectorPortMappingRow mapping)
    {
        string? name = mapping.ConnectedSymbolName;
        if (string.IsNullOrEmpty(name))
        {
            ShowToolbarStatus("This connection is not a single named object, so there is nothing to inspect.", null, 3.5);
            return;
        }

        // `_activeTab` may be null, which also leaves the index null and leads to the prompt to
        // run Check File.
        TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfoIndex? index = _activeTab?.SymbolIndex;
        if (index == null)
        {
            ShowToolbarStatus("Open the file that declares '" + name + "' and run Check File (F7) to inspect it.", null, 3.5);
            return;
        }

        List<TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo> matches = FindSymbolsByName(index, name);
        // Zero matches and several matches both stop here with different messages. With two
        // matches, for example, the user is told the name is ambiguous instead of being shown one
        // of them.
        if (matches.Count != 1)
        {
            ShowToolbarStatus(
                matches.Count == 0
                    ? "'" + name + "' is not in the current analysis of the active file."
                    : $"Several declarations named '{name}' are in scope, so RTLStation will not choose one.",
                null,
                3.5);
            return;
        }

        InspectSymbol(matches[0], InspectorSelectionSource.EditorCommand);
    }

    /// <summary>
    /// Walks every key in the index, so the cost grows with the number of symbols. A symbol matches
    /// when its `Name` equals `name` exactly, case-sensitively and ordinally, and its `SymbolKey`
    /// does not contain "::".
    /// </summary>
    private static List<TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo> FindSymbolsByName(
        TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfoIndex index, string name)
    {
        List<TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo> matches = new();
        foreach (string key in index.SymbolKeys)
        {
            // `GetSymbol` can return null for a key, and such keys are skipped, not counted.
            TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo? symbol = index.GetSymbol(key);
            if (symbol != null && string.Equals(symbol.Name, name, StringComparison.Ordinal) &&
                !symbol.SymbolKey.Contains("::", StringComparison.Ordinal))
            {
                matches.Add(symbol);
            }
        }

        return matches;
    }

    /// <summary>
    /// Asks to inspect a module definition by name. An empty name returns silently. Without a site,
    /// the request carries an empty file path and line and column 0.
    /// </summary>
    internal void InspectModuleByName(string moduleName, InspectorSourceLink? site)
    {
        if (moduleName.Length == 0)
        {
            return;
        }

        // The request is stamped with the current hierarchy revision, so it records which
        // elaboration it was made against.
        RequestInspectorSelection(new InspectorSelectionRequest
        {
            Kind = InspectorTargetKind.ModuleDefinition,
            Source = InspectorSelectionSource.ProjectModule,
            ProjectId = CurrentProjectId,
            FilePath = site?.FilePath ?? "",
            ElaborationRevision = _hierarchyRevision.Current,
            ModuleName = moduleName,
            Line = site?.Line ?? 0,
            Column = site?.Column ?? 0,
            DisplayName = moduleName
        }, false);
    }

    /// <summary>
    /// Shows the panel according to the snapshot state. Empty shows only the empty placeholder.
    /// Loading shows the header, the actions and the loading indicator, but hides the tabs. Every
    /// other state shows the header, actions and tabs.
    /// </summary>
    internal void RenderDesignInspector()
    {
        var snapshot = _inspectorSnapshot;
        bool hasContent = snapshot.State != InspectorState.Empty;
        DesignInspectorEmpty.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
        DesignInspectorHeader.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
        DesignInspectorActions.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
        bool isLoading = snapshot.State == InspectorState.Loading;
        DesignInspectorLoading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        DesignInspectorTabs.Visibility = hasContent && !isLoading ? Visibility.Visible : Visibility.Collapsed;

        // The header and actions are refreshed in every state, including Empty and Loading, so the
        // pin button and the copy, previous and next buttons always match the snapshot.
        RenderInspectorHeader(snapshot);
        RenderInspectorActions(snapshot);

        // Clearing the tab contents here keeps rows from an earlier snapshot out of view while the
        // panel is empty or loading.
        if (!hasContent || isLoading)
        {
            DesignInspectorOverviewContent.Children.Clear();
            DesignInspectorConnectivityList.ItemsSource = null;
            DesignInspectorReferenceList.ItemsSource = null;
            DesignInspectorTraceList.ItemsSource = null;
            return;
        }

        // The overview tab lists the Overview sections first and then the Declaration sections.
        // The list is sized to hold both.
        var overviewSections = new List<InspectorSection>(snapshot.Overview.Count + snapshot.Declaration.Count);
        overviewSections.AddRange(snapshot.Overview);
        overviewSections.AddRange(snapshot.Declaration);
        RenderInspectorSections(DesignInspectorOverviewContent, snapshot, overviewSections);

        RenderInspectorConnectivity(snapshot);
        RenderInspectorReferences(snapshot);
        RenderInspectorTrace(snapshot);
    }

    /// <summary>
    /// An empty title gets no tooltip, and an empty kind label hides the kind text entirely.
    /// </summary>
    private void RenderInspectorHeader(InspectorSnapshot snapshot)
    {
        DesignInspectorTitle.Text = snapshot.Title;
        DesignInspectorTitle.ToolTip = snapshot.Title.Length > 0 ? snapshot.Title : null;
        AutomationProperties.SetName(DesignInspectorTitle, snapshot.AccessibleName);
        DesignInspectorKind.Text = snapshot.KindLabel;
        DesignInspectorKind.Visibility = snapshot.KindLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SetInspectorStateText(snapshot.StateLabel, snapshot.StateDescription);
        // The pinned notice follows `_inspectorPinned`, not the snapshot. Its accessible name
        // includes the title when there is one.
        DesignInspectorPinnedText.Visibility = _inspectorPinned ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(
            DesignInspectorPinnedText,
            snapshot.Title.Length > 0 ? $"Inspector pinned to {snapshot.Title}" : "Inspector pinned");
    }

    /// <summary>
    /// The label and description come from the parameters, but the colour is taken from the state
    /// of the `_inspectorSnapshot` field. Stale and Error use the strong warning brush, Partial and
    /// Unavailable use the unknown brush, and all other states use the muted brush.
    /// </summary>
    private void SetInspectorStateText(string label, string description)
    {
        DesignInspectorStateText.Text = label;
        DesignInspectorStateText.Visibility = label.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DesignInspectorStateText.ToolTip = description.Length > 0 ? description : null;
        AutomationProperties.SetName(DesignInspectorStateText, description);
        DesignInspectorStateText.Foreground = _inspectorSnapshot.State is InspectorState.Stale or InspectorState.Error
            ? GetThemeBrush("ThemeWarningStrongBrush")
            : _inspectorSnapshot.State is InspectorState.Partial or InspectorState.Unavailable
                ? GetThemeBrush("ThemeHoverUnknownBrush")
                : GetThemeBrush("ThemeMutedTextBrush");
    }

    /// <summary>
    /// Updates the pin button, copy buttons and previous/next buttons from the pin flag, the
    /// snapshot and the symbols adjacent in the active file.
    /// </summary>
    private void RenderInspectorActions(InspectorSnapshot snapshot)
    {
        DesignInspectorPinBtn.Content = _inspectorPinned ? "Unpin" : "Pin";
        DesignInspectorPinBtn.ToolTip = _inspectorPinned
            ? "Let the Inspector follow the editor selection again"
            : "Keep this selection while the editor caret moves";
        AutomationProperties.SetName(
            DesignInspectorPinBtn,
            _inspectorPinned ? "Unpin the Design Inspector" : "Pin the Design Inspector to this selection");
        if (_inspectorPinned)
        {
            DesignInspectorPinBtn.Background = GetThemeBrush("ThemeToggleCheckedBg");
            DesignInspectorPinBtn.BorderBrush = GetThemeBrush("ThemeToggleCheckedBorder");
        }
        else
        {
            // When unpinned, clearing the local values, instead of setting brushes, lets the
            // button's style supply its normal background and border again.
            DesignInspectorPinBtn.ClearValue(BackgroundProperty);
            DesignInspectorPinBtn.ClearValue(BorderBrushProperty);
        }

        // Copy Summary is enabled for every state except Empty, including Loading.
        DesignInspectorCopySummaryBtn.IsEnabled = snapshot.State != InspectorState.Empty;
        // Enabled only when the signal's trace has content, so a press can never produce nothing.
        bool hasTrace = TraceHierarchyForDisplay(snapshot).Roots.Count > 0;
        DesignInspectorCopyTraceBtn.IsEnabled = hasTrace;
        DesignInspectorCopyTraceBtn.ToolTip = hasTrace
            ? "Copy this signal's trace as plain text"
            : "No trace for this selection - select a signal or port, then run Check Project (Shift+F7).";
        (TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfoIndex, InspectorAdjacentSymbols)? adjacentState = InspectorAdjacentState();
        InspectorAdjacentSymbols adjacent = adjacentState?.Item2 ?? InspectorAdjacentSymbols.None;
        DesignInspectorPrevBtn.IsEnabled = adjacent.PreviousKey != null;
        DesignInspectorPrevBtn.ToolTip = adjacent.PreviousKey != null
            ? "Show the previous symbol declared in this file"
            : "No earlier symbol - select an analyzed symbol in the active file to navigate.";
        DesignInspectorNextBtn.IsEnabled = adjacent.NextKey != null;
        DesignInspectorNextBtn.ToolTip = adjacent.NextKey != null
            ? "Show the next symbol declared in this file"
            : "No later symbol - select an analyzed symbol in the active file to navigate.";
    }

    /// <summary>
    /// Rebuilds the host's children from scratch. At most one banner appears, chosen in this order:
    /// Error with text, Stale, Unavailable with a reason, Partial with a reason. An Error with no
    /// text therefore gets no banner at all.
    /// </summary>
    private void RenderInspectorSections(StackPanel host, InspectorSnapshot snapshot, IReadOnlyList<InspectorSection> sections)
    {
        host.Children.Clear();

        if (snapshot.State == InspectorState.Error && !string.IsNullOrEmpty(snapshot.ErrorText))
        {
            host.Children.Add(BuildInspectorBanner(snapshot.ErrorText!, isWarning: true));
        }
        else if (snapshot.State == InspectorState.Stale)
        {
            host.Children.Add(BuildInspectorBanner(snapshot.StateDescription, isWarning: true));
        }
        else if (snapshot.State == InspectorState.Unavailable && !string.IsNullOrEmpty(snapshot.UnavailableReason))
        {
            host.Children.Add(BuildInspectorBanner(snapshot.UnavailableReason!, isWarning: false));
        }
        else if (snapshot.State == InspectorState.Partial && !string.IsNullOrEmpty(snapshot.PartialReason))
        {
            host.Children.Add(BuildInspectorBanner("Partial - " + snapshot.PartialReason, isWarning: false));
        }

        bool first = true;
        foreach (InspectorSection section in sections)
        {
            // An empty section draws neither its header nor its rule, and it does not use up the
            // first-section spacing.
            if (section.Rows.Count == 0)
            {
                continue;
            }

            host.Children.Add(new TextBlock
            {
                Text = section.Header.ToUpperInvariant(),
                FontSize = Typography.Caption,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(Metrics.Space8, first ? Metrics.Space6 : Metrics.Space12, Metrics.Space4, 1),
                Foreground = GetThemeBrush("ThemeMutedTextBrush")
            });
            host.Children.Add(new Border
            {
                Height = 1,
                Background = GetThemeBrush("ThemeBorderBrush"),
                Margin = new Thickness(Metrics.Space8, 0, Metrics.Space8, Metrics.Space2)
            });
            // Only the first section that is actually drawn gets the smaller top margin
            // (`Space6`). Every later section gets `Space12`.
            first = false;
            foreach (InspectorRow row in section.Rows)
            {
                host.Children.Add(BuildInspectorRowElement(row));
            }
        }
    }

    /// <summary>
    /// Warning banners put a warning icon beside the text and use the warning bar colours. Other
    /// banners are plain text on the panel background.
    /// </summary>
    private Border BuildInspectorBanner(string message, bool isWarning)
    {
        TextBlock text = new()
        {
            Text = message,
            FontSize = Typography.Label,
            TextWrapping = TextWrapping.Wrap,
            Foreground = GetThemeBrush(isWarning ? "ThemeWarningBarFg" : "ThemeMutedTextBrush")
        };

        UIElement content = text;
        if (isWarning)
        {
            StackPanel panel = new() { Orientation = Orientation.Horizontal };
            panel.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Icons.Geometry("IconWarning"),
                Width = Icons.SizePanelHeader,
                Height = Icons.SizePanelHeader,
                Stretch = Stretch.Uniform,
                Stroke = GetThemeBrush("ThemeWarningBarFg"),
                StrokeThickness = Icons.StrokeThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, Metrics.Space6, 0)
            });
            panel.Children.Add(text);
            content = panel;
        }

        return new Border
        {
            Background = GetThemeBrush(isWarning ? "ThemeWarningBarBg" : "ThemePanelBg"),
            BorderBrush = GetThemeBrush(isWarning ? "ThemeWarningBarBorder" : "ThemeBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = Metrics.RadiusSmall,
            Padding = Metrics.CardPadding,
            Margin = new Thickness(Metrics.Space8, Metrics.Space6, Metrics.Space8, Metrics.Space2),
            Child = content
        };
    }

    /// <summary>
    /// Notice and Warning rows are a single wrapped text line with no label. They differ only in
    /// colour.
    /// </summary>
    private UIElement BuildInspectorRowElement(InspectorRow row)
    {
        switch (row.RowKind)
        {
            case InspectorRowKind.Notice:
            case InspectorRowKind.Warning:
                return new TextBlock
                {
                    Text = row.Value,
                    FontSize = Typography.Label,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 2, 8, 1),
                    Foreground = row.RowKind == InspectorRowKind.Warning
                        ? GetThemeBrush("ThemeWarningStrongBrush")
                        : GetThemeBrush("ThemeMutedTextBrush")
                };
        }

        // Other rows are a `DockPanel`: the label is docked left and the value fills the rest,
        // because `LastChildFill` is true.
        DockPanel panel = new()
        {
            Margin = new Thickness(8, 1, 8, 1),
            LastChildFill = true
        };
        panel.Children.Add(InspectorLabelBlock(row.Label));

        // A Link row becomes a button only when its link is navigable. Otherwise it falls back to
        // plain value text, like any other row.
        if (row.RowKind == InspectorRowKind.Link && row.Link is { IsNavigable: true } link)
        {
            panel.Children.Add(BuildInspectorLinkButton(row, link));
        }
        else
        {
            // Values whose state is anything other than `Known` are drawn with the unknown brush.
            panel.Children.Add(new TextBlock
            {
                Text = row.Value,
                FontFamily = Typography.CodeFont,
                FontSize = Typography.Body,
                TextWrapping = TextWrapping.Wrap,
                Foreground = row.ValueState == InspectorValueState.Known
                    ? GetThemeBrush("ThemeTextBrush")
                    : GetThemeBrush("ThemeHoverUnknownBrush")
            });
        }

        return panel;
    }

    /// <summary>
    /// The tooltip shows the link's `CopyText`, while the automation name uses its
    /// `AccessibleName`. The click handler captures `link` and passes it to
    /// `NavigateFromInspector`.
    /// </summary>
    private Button BuildInspectorLinkButton(InspectorRow row, InspectorSourceLink link)
    {
        Button button = new()
        {
            Style = (Style)FindResource("SymbolLinkBtn"),
            Content = new TextBlock
            {
                Text = row.Value,
                FontFamily = Typography.CodeFont,
                FontSize = Typography.Body,
                TextWrapping = TextWrapping.Wrap,
                TextDecorations = TextDecorations.Underline
            },
            ToolTip = "Go to " + link.CopyText
        };
        AutomationProperties.SetName(button, "Go to " + link.AccessibleName);
        button.Click += (_, _) => NavigateFromInspector(link);
        return button;
    }

    /// <summary>
    /// Labels have the fixed width `InspectorLabelWidth`, so values line up. Long labels are cut
    /// with an ellipsis, and the full text is kept in the tooltip.
    /// </summary>
    private TextBlock InspectorLabelBlock(string label)
    {
        TextBlock block = new()
        {
            Text = label,
            FontSize = Typography.Label,
            Width = InspectorLabelWidth,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = label.Length > 0 ? label : null,
            Foreground = GetThemeBrush("ThemeMutedTextBrush"),
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The label must be docked left for the value, added after it, to fill the remaining
        // width.
        DockPanel.SetDock(block, Dock.Left);
        return block;
    }

    /// <summary>
    /// Non-navigable links stop here with a status message and are never passed to
    /// `NavigateToSource`.
    /// </summary>
    internal void NavigateFromInspector(InspectorSourceLink link)
    {
        if (!link.IsNavigable)
        {
            ShowToolbarStatus("No reliable source location is recorded for this item.", null, 3.5);
            return;
        }

        // `_inspectorNavigationInProgress` stays true only for the length of the
        // `NavigateToSource` call.
        _inspectorNavigationInProgress = true;
        SourceNavigationResult result;
        try
        {
            result = NavigateToSource(new SourceNavigationRequest
            {
                FilePath = link.FilePath,
                Line = link.Line,
                Column = link.Column,
                TargetKind = SourceNavigationTargetKind.Reference
            });
        }
        catch (Exception ex)
        {
            // A thrown exception is logged with the target, the current request description and
            // the pin state. The user sees only a generic message.
            TalnoLor.Logging.AppLog.Logger.Error(
                "DesignInspector",
                $"Navigation from the Design Inspector threw. target={link.CopyText} {_inspectorRequest.DescribeForLog()} pinned={_inspectorPinned}",
                ex);
            ShowToolbarStatus("Could not open that location. See the log for details.", null, 3.5);
            return;
        }
        finally
        {
            // The `finally` block resets the flag and stops the follow timer on every path,
            // including when navigation throws. The timer may be null.
            _inspectorNavigationInProgress = false;
            _inspectorFollowTimer?.Stop();
        }

        if (result == SourceNavigationResult.Success)
        {
            return;
        }

        // Failed results are classified for the log and then turned into a user message by
        // `DescribeInspectorNavigationFailure`.
        TalnoLor.Diagnostics.NavigationFailureKind kind = ClassifyNavigationResult(result);
        TalnoLor.Logging.AppLog.Logger.Warning(
            "DesignInspector",
            $"Navigation from the Design Inspector failed: {kind}. target={link.CopyText} {_inspectorRequest.DescribeForLog()} pinned={_inspectorPinned}",
            null);
        ShowToolbarStatus(DescribeInspectorNavigationFailure(result), null, 3.5);
    }

    /// <summary>
    /// Turns each known failure result into a short user message. Any other value, `Success`
    /// included, gets the generic "Could not open that location."
    /// </summary>
    private static string DescribeInspectorNavigationFailure(SourceNavigationResult result)
    {
        return result switch
        {
            SourceNavigationResult.FileNotFound => "That file no longer exists at its recorded path.",
            SourceNavigationResult.InvalidPath => "That location has a path RTLStation cannot open.",
            SourceNavigationResult.NoLocation => "No source location is recorded for this item.",
            SourceNavigationResult.OpenFailed => "That file could not be opened.",
            SourceNavigationResult.EditorUnavailable => "That location is outside the file as it stands now.",
            SourceNavigationResult.UnsupportedTarget => "That location cannot be opened in the editor.",
            _ => "Could not open that location."
        };
    }

    internal void PinSymbolToDesignInspector(TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo symbol)
    {
        // Same as the two-argument overload, but leaves the tab selection alone.
        PinSymbolToDesignInspector(symbol, null);
    }

    /// <summary>
    /// Inspects the symbol first and then switches tabs, so the chosen tab is applied after the
    /// inspection request. An unknown or null tab name leaves the selection unchanged.
    /// </summary>
    internal void PinSymbolToDesignInspector(TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo symbol, string? selectTab)
    {
        InspectSymbol(symbol, InspectorSelectionSource.EditorCommand);
        if (TalnoLor.Inspector.InspectorTabs.IsKnownTab(selectTab))
        {
            DesignInspectorTabs.SelectedIndex = TalnoLor.Inspector.InspectorTabs.IndexOf(selectTab!);
        }
    }

    /// <summary>
    /// Passes the diagnostic session, the active tab's syntax errors (null when there is no active
    /// tab) and the project check diagnostics to `ResolveVisibleDiagnostics`, and returns its list.
    /// </summary>
    private List<HdlSyntaxError> GetSessionDiagnostics()
    {
        return TalnoLor.Diagnostics.DiagnosticPublicationModel.ResolveVisibleDiagnostics(
            _diagnosticSession,
            _activeTab?.SyntaxErrors,
            _projectCheckDiagnostics);
    }
}
