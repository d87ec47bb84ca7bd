/*
 * Wraps one completion item for the AvalonEdit list, with its label, a two-line content panel, its
 * score as priority and the edit made on choice. Snippets are expanded to the line's indentation
 * and the document's line endings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace TalnoLor.Completion;

/// <summary>One completion item in the editor's list: its label with its detail on a second line, and what choosing it inserts.</summary>
internal sealed class HdlCompletionData : ICompletionData
{
    private readonly CompletionItem _item;

    internal HdlCompletionData(CompletionItem item) => _item = item;

    public string Text => _item.Label;

    public object Content
    {
        get
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = _item.Label });
            if (!string.IsNullOrEmpty(_item.Detail))
            {
                var detail = new TextBlock { Text = _item.Detail, FontSize = Typography.Caption };
                // Uses a resource reference rather than a fixed brush, so the detail text follows
                // theme changes.
                detail.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
                panel.Children.Add(detail);
            }
            return panel;
        }
    }

    public object? Description => _item.Description;

    public double Priority => _item.Score;

    /// <summary>Replaces the typed prefix with the item's text; a snippet is expanded onto the line's indentation with the caret where its template marks.</summary>
    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        var document = textArea.Document;
        if (document == null)
        {
            return;
        }
        if (_item.SnippetTemplate is not { } template)
        {
            document.Replace(completionSegment.Offset, completionSegment.Length, _item.InsertText);
            // The caret lands just after the inserted text; a segment at offset 40 receiving
            // ".clk" puts the caret at 44.
            textArea.Caret.Offset = completionSegment.Offset + _item.InsertText.Length;
            return;
        }
        var line = document.GetLineByOffset(completionSegment.Offset);
        string text = document.GetText(line.Offset, line.Length);
        // The indent is the run of spaces and tabs that leads the line holding the segment start;
        // any tab in it makes the indent unit a tab.
        string lineIndent = text.Substring(0, text.Length - text.TrimStart(' ', '\t').Length);
        string indentUnit = lineIndent.Contains('\t') ? "\t" : "    ";
        // Line endings are read from the first line only. A two-character delimiter there means
        // CRLF; anything else, including a one-line document, means LF.
        string newline = document.GetLineByNumber(1).DelimiterLength == 2 ? "\r\n" : "\n";
        var expansion = SnippetExpander.Expand(template, lineIndent, indentUnit, newline);
        document.Replace(completionSegment.Offset, completionSegment.Length, expansion.Text);
        textArea.Caret.Offset = completionSegment.Offset + expansion.CaretOffset;
    }
}
