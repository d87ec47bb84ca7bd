/*
 * Shows the state machines found in the active Verilog or SystemVerilog tab's last analysis and
 * exports the selected one. RefreshFsmView detects machines only when the tab's analysis revision
 * or document differs from the cached one, then FillFsmTree lists them and RenderSelectedFsm draws
 * the machine at _fsmSelectedIndex on the canvas. The cached machines, selected index, source map
 * and file path are shared by the tree handler, the render and the export. PNG export captures the
 * drawn canvas, so it depends on RenderSelectedFsm having sized it; SVG export and the
 * documentation SVG rebuild the diagram from the machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TalnoLor.CodeActions;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // FSM panel: the state machines of the active file, detected from its last analysis, listed
        // by module in the tree; the selected one is drawn on the canvas and can be exported.

        internal void InitFsmPanel()
        {
            // Setting a message here leaves the export button disabled until a machine is drawn.
            FsmTreeView.SelectedItemChanged += FsmTreeView_SelectedItemChanged;
            ShowFsmMessage(FsmNoFileText);
        }

        internal void OnFsmTabChanged()
        {
            // A null list alone forces RefreshFsmView to detect again for the new tab; the index
            // restarts at the first machine.
            _fsmMachines = null;
            _fsmModelDocId = Guid.Empty;
            _fsmModelRevision = -1;
            _fsmSelectedIndex = 0;
            if (IsFsmPanelVisible()) RefreshFsmView();
        }

        // Detects again only when the tab has a newer analysis than the machines shown.
        internal void RefreshFsmView()
        {
            EditorTab? tab = _activeTab;
            if (tab == null || !tab.IsTextDocument
                || ActiveEditorLanguage is not (EditorLanguage.Verilog or EditorLanguage.SystemVerilog))
            {
                _fsmMachines = null;
                ShowFsmMessage(FsmNoFileText);
                return;
            }
            CodeActionContext? analysis = tab.CodeActionContext;
            // An analysis that belongs to another document is treated as no analysis at all.
            if (analysis == null || analysis.DocumentId != tab.DocumentId)
            {
                _fsmMachines = null;
                ShowFsmMessage(FsmNoAnalysisText);
                return;
            }
            if (_fsmMachines == null || _fsmModelDocId != tab.DocumentId || _fsmModelRevision != analysis.DocumentRevision)
            {
                // The selection is kept across re-analysis of the same document and reset only
                // when the document changes.
                if (_fsmModelDocId != tab.DocumentId) _fsmSelectedIndex = 0;
                _fsmMachines = HdlFsmDetector.Detect(analysis.Parse, analysis.Scopes);
                _fsmModelDocId = tab.DocumentId;
                _fsmModelRevision = analysis.DocumentRevision;
                _fsmSourceMap = analysis.SourceMap;
                _fsmFilePath = analysis.FilePath;
            }
            if (_fsmMachines.Count == 0)
            {
                ShowFsmMessage(FsmNoneDetectedText);
                return;
            }
            // After re-detection the list may be shorter: a selection of 3 with 2 machines found
            // becomes 1.
            _fsmSelectedIndex = Math.Clamp(_fsmSelectedIndex, 0, _fsmMachines.Count - 1);
            FillFsmTree();
            RenderSelectedFsm();
        }

        // One item per module, its machines below it; the machine's index in _fsmMachines is the tag.
        private void FillFsmTree()
        {
            FsmTreeView.Items.Clear();
            TreeViewItem? moduleItem = null;
            string? moduleName = null;
            // Consecutive machines with the same module name share one module item; a module whose
            // machines are not adjacent in the list gets a second item.
            for (int i = 0; i < _fsmMachines!.Count; i++)
            {
                HdlFsm fsm = _fsmMachines[i];
                if (moduleItem == null || !string.Equals(moduleName, fsm.ModuleName, StringComparison.Ordinal))
                {
                    moduleName = fsm.ModuleName;
                    moduleItem = new TreeViewItem { Header = moduleName, IsExpanded = true };
                    FsmTreeView.Items.Add(moduleItem);
                }
                var item = new TreeViewItem
                {
                    Header = fsm.Name,
                    Tag = i,
                    ToolTip = fsm.States.Count + " states, " + fsm.Transitions.Count + " transitions"
                };
                moduleItem.Items.Add(item);
                // Selecting here raises SelectedItemChanged, but the handler returns because the
                // index already equals _fsmSelectedIndex, so the machine is not drawn twice.
                if (i == _fsmSelectedIndex) item.IsSelected = true;
            }
        }

        private void FsmTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Clearing the tree can raise the event with no item, and module items carry no int
            // tag; both are ignored.
            if (e.NewValue is not TreeViewItem { Tag: int index } || _fsmMachines == null
                || index >= _fsmMachines.Count || index == _fsmSelectedIndex)
                return;
            _fsmSelectedIndex = index;
            RenderSelectedFsm();
        }

        private void RenderSelectedFsm()
        {
            HdlFsm fsm = _fsmMachines![_fsmSelectedIndex];
            FsmDiagramBuild build = BuildFsmDiagram(fsm);
            FsmDiagramLayoutResult layout = build.Layout;
            FsmDiagramCanvas.Children.Clear();
            foreach (FsmEdgeLayout edge in layout.Edges)
            {
                // Labels are indexed by transition; a null entry draws the edge without a label.
                FsmLabelText? wrapped = build.Labels[edge.TransitionIndex];
                AddFsmEdge(edge, wrapped != null ? BuildFsmLabel(fsm.Transitions[edge.TransitionIndex], wrapped) : null);
            }
            if (layout.ResetMarker != null) AddFsmResetMarker(layout.ResetMarker);
            // State names are assumed unique: ToDictionary throws on a duplicate, and the lookup
            // below throws if a node names a state not in the machine.
            Dictionary<string, HdlFsmState> states = fsm.States.ToDictionary(s => s.Name, StringComparer.Ordinal);
            foreach (FsmNodeLayout node in layout.Nodes)
                AddFsmNode(node, states[node.StateName]);
            // The explicit size lets the scroll viewer scroll the diagram and gives WriteFsmPng
            // its drawing area.
            FsmDiagramCanvas.Width = layout.CanvasWidth;
            FsmDiagramCanvas.Height = layout.CanvasHeight;
            // Export becomes available only once a machine is drawn; ShowFsmMessage turns it off
            // again.
            FsmExportBtn.IsEnabled = true;
        }

        private void ShowFsmMessage(string text)
        {
            FsmTreeView.Items.Clear();
            FsmDiagramCanvas.Children.Clear();
            // Clearing the diagram's size lets the canvas fall back to its default layout size for
            // the message.
            FsmDiagramCanvas.ClearValue(WidthProperty);
            FsmDiagramCanvas.ClearValue(HeightProperty);
            var message = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8) };
            message.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            // Binding the width to the viewport makes the message wrap inside the visible area
            // rather than run off to the right.
            message.SetBinding(WidthProperty, new Binding(nameof(ScrollViewer.ViewportWidth)) { Source = FsmScrollViewer });
            FsmDiagramCanvas.Children.Add(message);
            FsmExportBtn.IsEnabled = false;
        }

        // The diagram as the export writers take it: the same layout as the canvas, in the
        // theme-independent documentation palette.
        private FsmDiagramPicture BuildFsmPicture(HdlFsm fsm)
        {
            // The layout is built again rather than taken from the canvas, so the picture does not
            // depend on the theme or on what is on screen.
            FsmDiagramBuild build = BuildFsmDiagram(fsm);
            return new FsmDiagramPicture(fsm.ModuleName, fsm.Name, build.Layout, build.NodeTexts, build.Labels,
                FsmDiagramPalette.DocumentationLight(FontFamily.Source), FsmNodeFontSize, Typography.Label);
        }

        // The inline SVG the HTML documentation embeds for each state machine.
        private string RenderDocumentationStateDiagram(HdlFsm fsm)
        {
            return FsmSvgWriter.WriteInline(BuildFsmPicture(fsm));
        }

        private void FsmExportBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_fsmMachines == null || _fsmMachines.Count == 0) return;
            HdlFsm fsm = _fsmMachines[_fsmSelectedIndex];
            var dlg = new SaveFileDialog
            {
                Title = "Export FSM Diagram",
                Filter = "SVG image (*.svg)|*.svg|PNG image (*.png)|*.png",
                FileName = FsmExportFileName.For(fsm.ModuleName, fsm.Name, FsmExportFormat.Svg),
                OverwritePrompt = true,
            };
            // The dialog opens in the analysed file's folder when that folder still exists.
            string? folder = Path.GetDirectoryName(_fsmFilePath);
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dlg.InitialDirectory = folder;
            if (dlg.ShowDialog(this) != true) return;

            // The typed extension decides the format; without one, the chosen filter does.
            string extension = Path.GetExtension(dlg.FileName);
            // A typed ".png" or ".svg" wins over the filter; otherwise FilterIndex, which is
            // 1-based, picks PNG only for the second filter. Typing "states" with the PNG filter
            // chosen gives PNG.
            FsmExportFormat format =
                string.Equals(extension, FsmExportFileName.Extension(FsmExportFormat.Png), StringComparison.OrdinalIgnoreCase) ? FsmExportFormat.Png
                : string.Equals(extension, FsmExportFileName.Extension(FsmExportFormat.Svg), StringComparison.OrdinalIgnoreCase) ? FsmExportFormat.Svg
                : dlg.FilterIndex == 2 ? FsmExportFormat.Png : FsmExportFormat.Svg;
            // The chosen format's extension is appended when the name lacks it: "states.txt" with
            // the SVG filter becomes "states.txt" plus the SVG extension.
            string path = string.Equals(extension, FsmExportFileName.Extension(format), StringComparison.OrdinalIgnoreCase)
                ? dlg.FileName
                : dlg.FileName + FsmExportFileName.Extension(format);

            string? error;
            if (format == FsmExportFormat.Svg)
            {
                DiagnosticExportFileWriter.Result result = DiagnosticExportFileWriter.Write(path, FsmSvgWriter.Write(BuildFsmPicture(fsm)));
                // A failed write without its own message still reports a generic sentence.
                error = result.Succeeded ? null : result.UserMessage ?? "The diagram could not be written.";
            }
            else
            {
                error = WriteFsmPng(path);
            }
            if (error == null)
                ShowToolbarStatus("FSM diagram exported: " + Path.GetFileName(path) + ".", StatusSuccessBrush(), 3.5);
            else
                ShowToolbarStatus(error, StatusErrorBrush(), 3.5);
        }

        // Draws the shown canvas on its theme background at FsmPngExportLimits.Scale and saves it
        // as PNG. Returns the error to show, or null.
        private string? WriteFsmPng(string path)
        {
            // These are the sizes RenderSelectedFsm set; the export button is only enabled after
            // that.
            double width = FsmDiagramCanvas.Width;
            double height = FsmDiagramCanvas.Height;
            if (!FsmPngExportLimits.TryGetPixelSize(width, height, out int pixelWidth, out int pixelHeight))
                return "The diagram is too large for a PNG picture. Export it as SVG instead.";

            var area = new Rect(0, 0, width, height);
            var sheet = new DrawingVisual();
            using (DrawingContext dc = sheet.RenderOpen())
            {
                // The theme background is painted first, since the canvas itself may be
                // transparent and a PNG keeps transparency.
                dc.DrawRectangle(TryFindResource("ThemeWindowBg") as Brush ?? Brushes.White, null, area);
                // The absolute viewbox maps the canvas's own coordinates 0..width, 0..height onto
                // the same area, so the whole diagram is captured even when scrolled.
                dc.DrawRectangle(new VisualBrush(FsmDiagramCanvas) { Viewbox = area, ViewboxUnits = BrushMappingMode.Absolute }, null, area);
            }
            // Rendering at 96 times the scale makes each device-independent unit cover Scale
            // pixels, matching the pixel size checked above.
            double dpi = 96 * FsmPngExportLimits.Scale;
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(sheet);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // Only access and I/O failures are turned into messages; other exceptions from saving
            // pass to the caller.
            try
            {
                using FileStream stream = File.Create(path);
                encoder.Save(stream);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return "Access to the file was denied: " + Path.GetFileName(path) + ".";
            }
            catch (IOException ex)
            {
                return "The file could not be written: " + ex.Message;
            }
        }

        // Text measuring for BuildFsmDiagram: state names in the node face, condition lines in the
        // label face (each distinct line measured once).
        private sealed class FsmMeasure
        {
            /// <summary>
            /// The caller fills these before measuring; widths is the cache LabelWidth uses and
            /// must not be null.
            /// </summary>
            public double pixelsPerDip;
            public Typeface typeface;
            public Typeface labelTypeface;
            public Dictionary<string, double> widths;

            /// <summary>
            /// State names are measured each call, without the cache that condition lines use.
            /// </summary>
            public double StateNameWidth(string text) => Width(text, typeface, FsmNodeFontSize);

            public double LabelWidth(string text)
            {
                // Condition lines repeat across transitions, so each distinct string is measured
                // once and reused.
                if (!widths.TryGetValue(text, out double width))
                {
                    width = Width(text, labelTypeface, Typography.Label);
                    widths[text] = width;
                }
                return width;
            }

            // The state name as it fits in its node, cut with an ellipsis when it is wider.
            public string NodeLabel(FsmNodeLayout node)
            {
                string name = node.StateName;
                // FsmNodeTextInset is taken from the node width as the room left for the text.
                double room = node.Width - FsmNodeTextInset;
                if (StateNameWidth(name) <= room) return name;
                // Characters are dropped from the end until name plus ellipsis fits: for
                // "IDLE_WAIT" the first try is "IDLE_WAI" plus the ellipsis, then "IDLE_WA" plus
                // it, and so on.
                int keep = name.Length - 1;
                while (keep > 1 && StateNameWidth(name.Substring(0, keep) + "\u2026") > room) keep--;
                // The loop stops at one character, so a very narrow node still gets the first
                // letter and the ellipsis even if that overflows.
                return name.Substring(0, keep) + "\u2026";
            }

            /// <summary>
            /// Trailing spaces count in the width, so a line ending in spaces is not measured
            /// short.
            /// </summary>
            private double Width(string text, Typeface face, double size) =>
                new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, Brushes.Black, pixelsPerDip)
                    .WidthIncludingTrailingWhitespace;
        }
    }
}
