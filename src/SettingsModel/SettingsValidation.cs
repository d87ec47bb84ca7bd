using TalnoLor.ConsoleModel;

namespace TalnoLor.SettingsModel;

/// <summary>How a proposed value was unacceptable.</summary>
internal enum SettingsValidationKind
{
    /// <summary>The text did not parse as a number at all.</summary>
    NotANumber,

    /// <summary>
    /// The text parsed as a number but lies outside the setting's supported range, so the
    /// rejection reason is "too large/small", not "not a number".
    /// </summary>
    OutOfRange,

    /// <summary>A binary number that is not finite - NaN or an infinity.</summary>
    /// <remarks>
    /// Infinity is inside no range; reporting it as out of range would read as "try a
    /// smaller number" when the real fault is a value that is not a value.
    /// </remarks>
    NotFinite,

    /// <summary>
    /// A wording value that is not one of the known identifiers, e.g. an unknown theme mode.
    /// <see cref="SettingsValidationError.WasClamped"/> is true.
    /// </summary>
    UnknownValue,

    /// <summary>A label or file name longer than the limit.</summary>
    TooLong,

    /// <summary>A path that cannot be used.</summary>
    InvalidPath,

    /// <summary>Two values that are individually legal but cannot be used together.</summary>
    InvalidCombination,
}

/// <summary>
/// A value from user input (or a settings file) that the application could not use, with the
/// fixed value it fell back to - non-fatal.
/// </summary>
internal sealed record SettingsValidationError
{
    /// <summary>The setting's <see cref="SettingDescriptor"/> identifier, e.g. "editor.fontSize".</summary>
    public required string SettingId { get; init; }

    /// <summary>Why the proposed value was rejected.</summary>
    public required SettingsValidationKind Kind { get; init; }

    /// <summary>
    /// A short, human message naming the accepted bound or the value used instead.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>The text the caller tried to apply (may be null when the input had no text).</summary>
    public string? AttemptedText { get; init; }

    /// <summary>True when the value was adjusted to the nearest supported bound or a fallback.</summary>
    public bool WasClamped { get; init; }
}

/// <summary>
/// Validates candidate setting values against explicit bounds.
/// </summary>
/// <remarks>
/// These checks target an edit the user typed in (or a malformed settings file) where the
/// user should be told what was applied instead, so a typed edit or a malformed file cannot
/// be applied silently.
/// </remarks>
internal static class SettingsValidationService
{
    /// <summary>
    /// Validate a user-typed/file-loaded whole number against a range: returns the value to
    /// use (clamped to the nearest bound, which for a non-numeric input is the minimum) and,
    /// when the input had to be adjusted, a <see cref="SettingsValidationError"/> that a UI
    /// host can surface - otherwise null (the caller applies <paramref name="value"/> as-is).
    /// </summary>
    public static SettingsValidationError? ValidateInteger(string settingId, string text, int min, int max, out int value)
    {
        // Every early return hands back min, so a caller that ignores the error still gets a
        // usable value.
        value = min;
        // The text is parsed with the user's culture. NumberStyles.Integer allows only surrounding
        // white space and a leading sign, so "5,000" with a group separator is reported as not a
        // number.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var parsed))
        {
            return new SettingsValidationError
            {
                SettingId = settingId,
                Kind = SettingsValidationKind.NotANumber,
                AttemptedText = text,
                Message = $"Enter a whole number between {Format(min)} and {Format(max)}.",
            };
        }
        // Both bounds are inclusive. With min 8 and max 48, "60" becomes 48 and "3" becomes 8,
        // each marked as clamped.
        if (parsed < min || parsed > max)
        {
            value = Math.Clamp(parsed, min, max);
            return new SettingsValidationError
            {
                SettingId = settingId,
                Kind = SettingsValidationKind.OutOfRange,
                AttemptedText = text,
                WasClamped = true,
                Message = parsed < min
                    ? $"Adjusted to {Format(min)} - the smallest supported value."
                    : $"Adjusted to {Format(max)} - the largest supported value.",
            };
        }
        value = parsed;
        return null;
    }

    /// <summary>
    /// Double-precision counterpart to <see cref="ValidateInteger"/> for settings stored as
    /// <c>double</c>.
    /// </summary>
    /// <remarks>
    /// A NaN or infinity is reported as <see cref="SettingsValidationKind.NotFinite"/> with
    /// the minimum as the value to use, rather than passing through the ordinary range
    /// check, where NaN's false comparisons would make it look in range.
    /// </remarks>
    public static SettingsValidationError? ValidateDouble(string settingId, string text, double min, double max, out double value)
    {
        value = min;
        // NumberStyles.Float accepts a decimal point and an exponent but no group separators. It
        // also accepts the culture's NaN and infinity symbols, and a value too large for a double,
        // such as 1e400, arrives as infinity.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out var parsed))
        {
            return new SettingsValidationError
            {
                SettingId = settingId,
                Kind = SettingsValidationKind.NotANumber,
                AttemptedText = text,
                Message = $"Enter a number between {Format(min)} and {Format(max)}.",
            };
        }
        // This check must come before the range check. Every comparison with NaN is false, so NaN
        // would pass it as in range.
        if (double.IsNaN(parsed) || double.IsInfinity(parsed))
        {
            return new SettingsValidationError
            {
                SettingId = settingId,
                Kind = SettingsValidationKind.NotFinite,
                AttemptedText = text,
                Message = $"Enter an ordinary number between {Format(min)} and {Format(max)}.",
            };
        }
        if (parsed < min || parsed > max)
        {
            value = Math.Clamp(parsed, min, max);
            return new SettingsValidationError
            {
                SettingId = settingId,
                Kind = SettingsValidationKind.OutOfRange,
                AttemptedText = text,
                WasClamped = true,
                Message = parsed < min
                    ? $"Adjusted to {Format(min)} - the smallest supported value."
                    : $"Adjusted to {Format(max)} - the largest supported value.",
            };
        }
        value = parsed;
        return null;
    }

    /// <summary>
    /// Validate a wording value against its set of known/supported strings: returns null
    /// when <paramref name="value"/> is in <paramref name="known"/> (ordinal equality),
    /// otherwise a <see cref="SettingsValidationError"/> naming the attempted value and the
    /// fixed <paramref name="fallback"/>.
    /// </summary>
    public static SettingsValidationError? ValidateNamedValue(string settingId, string? value, IReadOnlyCollection<string> known, string fallback)
    {
        // A null value never matches. Matching is ordinal, so "dark" is not the same as "Dark".
        if (value is not null && known.Contains(value, StringComparer.Ordinal))
        {
            return null;
        }
        // A null value shows as empty quotes in the message.
        return new SettingsValidationError
        {
            SettingId = settingId,
            Kind = SettingsValidationKind.UnknownValue,
            AttemptedText = value,
            WasClamped = true,
            Message = $"'{value}' is not a value this version supports. Using '{fallback}'.",
        };
    }

    /// <summary>
    /// Validate a label or file name against a maximum length: returns an object reporting
    /// how many characters to trim off the end, or null when <paramref name="text"/> already
    /// fits. Unlike the number/wording validators above there is no fallback VALUE here.
    /// </summary>
    public static SettingsValidationError? ValidateLength(string settingId, string? text, int maxLength)
    {
        // A null text is treated as fitting. Length counts UTF-16 code units, not visible
        // characters.
        if (text is null || text.Length <= maxLength)
        {
            return null;
        }
        // With maxLength 64 and a 70-character text, the message reads "Too long by 6 characters.
        // The limit is 64.".
        return new SettingsValidationError
        {
            SettingId = settingId,
            Kind = SettingsValidationKind.TooLong,
            AttemptedText = null,
            Message = $"Too long by {Format(text.Length - maxLength)} characters. " +
                      $"The limit is {Format(maxLength)}.",
        };
    }

    /// <summary>Range and value checks on a whole settings object, after a load.</summary>
    /// <remarks>
    /// Everything here is range checking, the two wording sets and a few combinations of
    /// values that cannot work together.
    /// </remarks>
    public static IReadOnlyList<SettingsValidationError> Validate(AppSettings settings)
    {
        // Collects every problem found and returns them all. Nothing in this method changes the
        // settings.
        var errors = new List<SettingsValidationError>();

        // Whole-number settings are widened to double here, which is exact for every int.
        void AddRange(string settingId, double value, double min, double max)
        {
            // A non-finite number is reported as exactly that, and not as out of range: the
            // user needs to know the file is damaged.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                errors.Add(new SettingsValidationError
                {
                    SettingId = settingId,
                    Kind = SettingsValidationKind.NotFinite,
                    Message = "This value is not a usable number.",
                });
                return;
            }
            // Both bounds are inclusive, so a value equal to min or max is accepted.
            if (value < min || value > max)
            {
                errors.Add(new SettingsValidationError
                {
                    SettingId = settingId,
                    Kind = SettingsValidationKind.OutOfRange,
                    Message = $"Must be between {Format(min)} and {Format(max)}.",
                });
            }
        }

        // These identifier strings must match the catalog's descriptor identifiers, or an error
        // cannot be tied to its control.
        AddRange("editor.fontSize", settings.Editor.FontSize, 8, 48);
        AddRange("editor.indentWidth", settings.Editor.IndentWidth, 1, 16);
        AddRange("analysis.liveCheckDebounceMs", settings.Editor.LiveSyntaxCheckDebounceMs, 200, 5_000);
        AddRange("general.recentFileCount", settings.RecentFileCount, RecentFilesModel.MinEntries, RecentFilesModel.MaxEntries);
        AddRange("console.maxEntries", settings.ConsoleMaxEntries, ConsoleBuffer.MinMaxEntries, ConsoleBuffer.MaxMaxEntries);
        AddRange("recovery.idleDelaySeconds", settings.RecoveryIdleDelaySeconds, 1, 60);
        AddRange("recovery.maxIntervalSeconds", settings.RecoveryMaxIntervalSeconds, 10, 600);
        AddRange("recovery.maxEntryCount", settings.RecoveryMaxEntryCount, 10, 1000);
        AddRange("recovery.maxAgeDays", settings.RecoveryMaxAgeDays, 1, 365);
        AddRange("recovery.maxTotalMegabytes", settings.RecoveryMaxTotalMegabytes, 25, 4000);
        AddRange("recovery.maxSnapshotMegabytes", settings.RecoveryMaxSnapshotMegabytes, 1, 200);

        // Ranges that are each legal can still combine into something that cannot work.
        // An idle delay at or beyond the snapshot ceiling reaches the ceiling on every
        // edit, which makes "throttled" and "every time" the same thing.
        if (settings.RecoveryIdleDelaySeconds >= settings.RecoveryMaxIntervalSeconds)
        {
            errors.Add(new SettingsValidationError
            {
                SettingId = "recovery.maxIntervalSeconds",
                Kind = SettingsValidationKind.InvalidCombination,
                Message = "The snapshot ceiling must be longer than the idle delay, or it can " +
                          "never be reached.",
            });
        }
        // A single snapshot may equal the whole budget. Only a strictly larger one is rejected,
        // for example 50 against 25.
        if (settings.RecoveryMaxSnapshotMegabytes > settings.RecoveryMaxTotalMegabytes)
        {
            errors.Add(new SettingsValidationError
            {
                SettingId = "recovery.maxSnapshotMegabytes",
                Kind = SettingsValidationKind.InvalidCombination,
                Message = "One file cannot be allowed to be larger than the whole storage budget.",
            });
        }

        // The fallback appears only in the message. This method does not write it back into the
        // settings.
        var themeError = ValidateNamedValue(
            "appearance.themeMode", settings.ThemeMode, ThemeManager.KnownModeSettings, "Dark");
        if (themeError is not null) { errors.Add(themeError); }

        var tabError = ValidateNamedValue(
            "panels.inspectorDefaultTab", settings.InspectorDefaultTab,
            Inspector.InspectorTabs.All, "Overview");
        if (tabError is not null) { errors.Add(tabError); }

        // A structure view with every category off is a blank tree that looks like an
        // empty file.
        if (!AnyStructureCategoryVisible(settings.HdlFileStructure))
        {
            errors.Add(new SettingsValidationError
            {
                SettingId = "hdlStructure.visibleCategories",
                Kind = SettingsValidationKind.InvalidCombination,
                Message = "At least one category must stay visible, or the outline can show " +
                          "nothing.",
            });
        }

        return errors;
    }

    /// <summary>
    /// Every visibility flag must be listed here, or a new category that is the only one left on
    /// would still be reported as an empty outline.
    /// </summary>
    private static bool AnyStructureCategoryVisible(HdlFileStructureSettings structure)
    {
        return structure.ShowDesignUnits
            || structure.ShowPackages
            || structure.ShowInterfaces
            || structure.ShowPorts
            || structure.ShowParametersAndConstants
            || structure.ShowSignalsAndVariables
            || structure.ShowUserDefinedTypes
            || structure.ShowFunctions
            || structure.ShowTasks
            || structure.ShowProceduralBlocks
            || structure.ShowInstances
            || structure.ShowGenerateConstructs
            || structure.ShowOtherDeclarations;
    }

    /// <summary>
    /// Group separators follow the current culture, so 5000 prints as "5,000" under en-US.
    /// </summary>
    private static string Format(int value) =>
        value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Prints at most two decimal places and drops trailing zeros, so 8 prints as "8" and 12.5 as
    /// "12.5".
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
}
