/*
 * Checks that a saved editor view state restored into a shorter text keeps its caret and selection
 * inside the new length.
 */
using TalnoLor.Editor;

namespace TalnoLor.Tests;

public class ShellTests
{
    [Fact]
    public void TabViewStateRestoredIntoAShorterTextStaysInsideIt()
    {
        // Captured on a 100-character text, restored after the file shrank to 40 on disk.
        var captured = new EditorViewState(CaretOffset: 90, SelectionStart: 30, SelectionLength: 25, VerticalOffset: 120, HorizontalOffset: 8);

        // With length 40, the caret at 90 moves to 40. The selection keeps its start of 30 but
        // shrinks from 25 to 10 so it ends at 40. The scroll offsets stay as they were.
        EditorViewState restored = captured.ClampTo(40);

        Assert.Equal(40, restored.CaretOffset);
        Assert.Equal(30, restored.SelectionStart);
        Assert.Equal(10, restored.SelectionLength);
        Assert.Equal(120, restored.VerticalOffset);
        Assert.True(restored.HasSelection);
        Assert.Equal(EditorViewState.Start, EditorViewState.Start.ClampTo(0));
    }
}
