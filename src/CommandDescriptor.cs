using System.Windows.Input;

namespace TalnoLor;

/// <summary>One command of the main window: its name, the gesture shown for it, the key that runs it, and what it does.</summary>
internal sealed record CommandDescriptor(string Name, string Gesture, Key? Key, ModifierKeys Modifiers, Action<MainWindow>? Invoke);
