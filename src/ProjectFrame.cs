/*
 * Provides an attached boolean that marks project rows as search matches, and a templated section
 * header whose dependency properties feed its template. Change callbacks turn ShowCount,
 * StatusText and TopModuleText into the Visibility properties that the template binds to. Clicks
 * from any button in the template bubble to one handler, which raises TopModuleClicked only for
 * the element named PART_TopModule; every change to IsExpanded raises ExpandedChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TalnoLor
{
    /// <summary>
    /// Attached flag marking a project row as a match for the active search query.
    /// </summary>
    internal static class ProjectRowMarker
    {
        /// <summary>
        /// Defaults to false and has no change callback, so setting it here has no side effect
        /// beyond the stored value.
        /// </summary>
        public static readonly DependencyProperty IsSearchMatchProperty =
            DependencyProperty.RegisterAttached(
                "IsSearchMatch",
                typeof(bool),
                typeof(ProjectRowMarker),
                new PropertyMetadata(false));

        public static void SetIsSearchMatch(DependencyObject element, bool value) =>
            element.SetValue(IsSearchMatchProperty, value);

        public static bool GetIsSearchMatch(DependencyObject element) =>
            (bool)element.GetValue(IsSearchMatchProperty);
    }

    /// <summary>
    /// A collapsible project-tree section header with a title, item count,
    /// status text and the project's top module.
    /// </summary>
    public sealed class ProjectSectionHeader : Control
    {
        /// <summary>
        /// The template must give its top-module button this name for its clicks to raise
        /// TopModuleClicked.
        /// </summary>
        internal const string TopModulePartName = "PART_TopModule";

        public ProjectSectionHeader()
        {
            // Registered on the control itself, so it receives Click events bubbling up from every
            // ButtonBase inside the template; clicks already marked handled do not reach it.
            AddHandler(
                ButtonBase.ClickEvent,
                new RoutedEventHandler(OnTemplateButtonClick));
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public int ItemCount
        {
            get => (int)GetValue(ItemCountProperty);
            set => SetValue(ItemCountProperty, value);
        }

        public bool ShowCount
        {
            get => (bool)GetValue(ShowCountProperty);
            set => SetValue(ShowCountProperty, value);
        }

        public string? StatusText
        {
            get => (string?)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// The setter is private because the change callbacks are the only code that writes these
        /// visibility values.
        /// </summary>
        public Visibility CountVisibility
        {
            get => (Visibility)GetValue(CountVisibilityProperty);
            private set => SetValue(CountVisibilityProperty, value);
        }

        public Visibility StatusVisibility
        {
            get => (Visibility)GetValue(StatusVisibilityProperty);
            private set => SetValue(StatusVisibilityProperty, value);
        }

        /// <summary>
        /// Name of the module recorded as the project's top module. Null when
        /// none is set.
        /// </summary>
        public string? TopModuleText
        {
            get => (string?)GetValue(TopModuleTextProperty);
            set => SetValue(TopModuleTextProperty, value);
        }

        public bool IsTopModuleUnresolved
        {
            get => (bool)GetValue(IsTopModuleUnresolvedProperty);
            set => SetValue(IsTopModuleUnresolvedProperty, value);
        }

        public Visibility TopModuleVisibility
        {
            get => (Visibility)GetValue(TopModuleVisibilityProperty);
            private set => SetValue(TopModuleVisibilityProperty, value);
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(ProjectSectionHeader), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ItemCountProperty =
            DependencyProperty.Register(nameof(ItemCount), typeof(int), typeof(ProjectSectionHeader), new PropertyMetadata(0));

        /// <summary>
        /// The default true matches CountVisibility's default of Visible, so the two agree before
        /// any change fires the callback.
        /// </summary>
        public static readonly DependencyProperty ShowCountProperty =
            DependencyProperty.Register(nameof(ShowCount), typeof(bool), typeof(ProjectSectionHeader),
                new PropertyMetadata(true, OnShowCountChanged));

        /// <summary>
        /// The default null matches StatusVisibility's default of Collapsed; TopModuleText and
        /// TopModuleVisibility are paired the same way.
        /// </summary>
        public static readonly DependencyProperty StatusTextProperty =
            DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(ProjectSectionHeader),
                new PropertyMetadata(null, OnStatusTextChanged));

        /// <summary>
        /// Binds two-way by default, so a template element bound to it writes expand and collapse
        /// back to the source.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(ProjectSectionHeader),
                new FrameworkPropertyMetadata(true,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsExpandedChanged));

        public static readonly DependencyProperty CountVisibilityProperty =
            DependencyProperty.Register(nameof(CountVisibility), typeof(Visibility), typeof(ProjectSectionHeader), new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty StatusVisibilityProperty =
            DependencyProperty.Register(nameof(StatusVisibility), typeof(Visibility), typeof(ProjectSectionHeader), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty TopModuleTextProperty =
            DependencyProperty.Register(nameof(TopModuleText), typeof(string), typeof(ProjectSectionHeader),
                new PropertyMetadata(null, OnTopModuleTextChanged));

        public static readonly DependencyProperty IsTopModuleUnresolvedProperty =
            DependencyProperty.Register(nameof(IsTopModuleUnresolved), typeof(bool), typeof(ProjectSectionHeader), new PropertyMetadata(false));

        public static readonly DependencyProperty TopModuleVisibilityProperty =
            DependencyProperty.Register(nameof(TopModuleVisibility), typeof(Visibility), typeof(ProjectSectionHeader),
                new PropertyMetadata(Visibility.Collapsed));

        public event EventHandler? ExpandedChanged;

        public event EventHandler? TopModuleClicked;

        private void OnTemplateButtonClick(object sender, RoutedEventArgs e)
        {
            // Clicks from other template buttons return unhandled and keep bubbling to outer
            // handlers.
            if (e.OriginalSource is not FrameworkElement element ||
                element.Name != TopModulePartName)
                return;

            // Marking the click handled stops it from bubbling past the header.
            e.Handled = true;
            TopModuleClicked?.Invoke(this, EventArgs.Empty);
        }

        private static void OnShowCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProjectSectionHeader)d).CountVisibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Whitespace counts as empty, so "  " collapses the status just as null does.
        /// </summary>
        private static void OnStatusTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProjectSectionHeader)d).StatusVisibility = string.IsNullOrWhiteSpace((string?)e.NewValue)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private static void OnTopModuleTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProjectSectionHeader)d).TopModuleVisibility = string.IsNullOrWhiteSpace((string?)e.NewValue)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// This runs only when the value actually changes, so setting the same value twice raises
        /// ExpandedChanged once; the sender is the header.
        /// </summary>
        private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProjectSectionHeader)d).ExpandedChanged?.Invoke(d, EventArgs.Empty);
        }
    }
}
