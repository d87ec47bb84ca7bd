// Stand-in for AvalonEdit's AbstractMargin (no registry here serves AvalonEdit): a margin left of the text
// that knows the text view it belongs to.
using System.Windows;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>Base of the margins in a text area's <see cref="TextArea.LeftMargins"/>.</summary>
public abstract class AbstractMargin : FrameworkElement
{
    private TextView? _textView;

    public TextView? TextView
    {
        get => _textView;
        set
        {
            if (ReferenceEquals(_textView, value)) return;
            var old = _textView;
            _textView = value;
            OnTextViewChanged(old!, value!);
        }
    }

    protected virtual void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
    }
}
