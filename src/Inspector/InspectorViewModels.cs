/*
 * Two immutable records summarise a signature parameter and a signal port, and each derives its
 * display strings from its init-only properties: a short detail line, a copyable line and a spoken
 * accessible name. Value-state enums decide whether a stored value appears or is replaced by fixed
 * wording such as "unavailable" or "unknown", so the same stored fields read differently in each
 * view. No text is cached; every property getter rebuilds its string on each read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalnoLor.Inspector;

/// <summary>
/// Stable engineer-facing signature parameter model used by property lists, compare
/// views, copy/search, and accessibility names. It deliberately does not retain
/// tool rows or provider objects.
/// </summary>
internal sealed record InspectorParameterSummary
{
    public string Name { get; init; } = "";
    public string KindLabel { get; init; } = "parameter";
    public bool IsTypeParameter { get; init; }
    public string? DeclaredType { get; init; }
    public string? DefaultValue { get; init; }
    public string? OverrideExpression { get; init; }
    public string? EffectiveValue { get; init; }
    /// <summary>
    /// Defaults to Unavailable, so a record built without setting it describes its effective value
    /// as "effective value unavailable".
    /// </summary>
    public InspectorValueState EffectiveState { get; init; } = InspectorValueState.Unavailable;
    public string? Width { get; init; }
    public InspectorValueState WidthState { get; init; } = InspectorValueState.Unavailable;
    public string? Signedness { get; init; }
    public InspectorValueState SignednessState { get; init; } = InspectorValueState.Unavailable;
    public bool DiffersFromDefault { get; init; }
    public InspectorSourceLink? Link { get; init; }

    public string DetailText
    {
        get
        {
            var parts = new List<string>(4);
            if (IsTypeParameter) parts.Add("type");
            // Override and default are exclusive here: an override of "8" with a default of "4"
            // yields only "override 8".
            if (OverrideExpression is { Length: > 0 } o) parts.Add("override " + o);
            else if (DefaultValue is { Length: > 0 } d) parts.Add("default " + d);
            // A Known state with a null or empty EffectiveValue misses the first arm and falls to
            // the discard, reading "effective unresolved", as does any state not listed.
            parts.Add(EffectiveState switch
            {
                InspectorValueState.Known when EffectiveValue is { Length: > 0 } v => "effective " + v,
                InspectorValueState.NotApplicable => "no effective value at definition level",
                InspectorValueState.Unavailable => "effective value unavailable",
                _ => "effective unresolved",
            });
            // Example: a type parameter with default "4" and a Known effective value "4" joins to
            // "type · default 4 · effective 4".
            return string.Join(" · ", parts);
        }
    }

    public string CopyText
    {
        get
        {
            var sb = new StringBuilder(64).Append(Name);
            if (DefaultValue is { Length: > 0 } d) sb.Append(" default ").Append(d);
            // Unlike DetailText, both default and override are listed; the effective value is
            // appended only when its state is Known and it is non-empty.
            if (OverrideExpression is { Length: > 0 } o) sb.Append(" override ").Append(o);
            if (EffectiveState == InspectorValueState.Known
                && EffectiveValue is { Length: > 0 } ev)
            {
                sb.Append(" effective ").Append(ev);
            }
            return sb.ToString();
        }
    }

    public string AccessibleName
    {
        get
        {
            var sb = new StringBuilder(96);
            // The first character of KindLabel is upper-cased and the rest appended unchanged, so
            // "localparam" becomes "Localparam"; an empty label falls back to "Parameter".
            if (KindLabel.Length > 0)
            {
                sb.Append(char.ToUpperInvariant(KindLabel[0]));
                sb.Append(KindLabel.AsSpan(1));
            }
            else
            {
                sb.Append("Parameter");
            }
            sb.Append(' ').Append(Name);
            sb.Append(EffectiveState switch
            {
                InspectorValueState.Known when EffectiveValue is { Length: > 0 } v =>
                    ", effective value " + v,
                InspectorValueState.NotApplicable =>
                    ", no effective value at definition level",
                InspectorValueState.Unavailable =>
                    ", effective value unavailable",
                _ => ", effective value unresolved"
            });
            // Default and the differs flag follow the effective value, and the flag is emitted as
            // given without comparing the strings.
            if (DefaultValue is { Length: > 0 } d) sb.Append(", default ").Append(d);
            if (DiffersFromDefault) sb.Append(", differs from default");
            return sb.ToString();
        }
    }
}

/// <summary>Stable engineer-facing signal port model.</summary>
internal sealed record InspectorPortSummary
{
    public string Name { get; init; } = "";
    public string Direction { get; init; } = "";
    public InspectorValueState DirectionState { get; init; } = InspectorValueState.Unavailable;
    public string? DeclaredType { get; init; }
    public string? ResolvedType { get; init; }
    public string Width { get; init; } = "";
    public InspectorValueState WidthState { get; init; } = InspectorValueState.Unavailable;
    public string Signedness { get; init; } = "";
    public InspectorValueState SignednessState { get; init; } = InspectorValueState.Unavailable;
    public string? PackedDimensions { get; init; }
    public string? UnpackedDimensions { get; init; }
    public InspectorConnectionState ConnectionState { get; init; }
    public string? ConnectedExpression { get; init; }
    public InspectorSourceLink? Link { get; init; }

    /// <summary>
    /// A Connected port with an empty expression falls through to the plain "Connected" arm;
    /// Unknown and any state not listed read "Connection unknown".
    /// </summary>
    public string ConnectionText => ConnectionState switch
    {
        InspectorConnectionState.NotApplicableAtDefinition =>
            "Not applicable at definition level",
        InspectorConnectionState.Connected when ConnectedExpression is { Length: > 0 } c =>
            "Connected to " + c,
        InspectorConnectionState.Connected => "Connected",
        InspectorConnectionState.ExplicitlyUnconnected => "Explicitly unconnected",
        InspectorConnectionState.Unconnected => "Unconnected",
        InspectorConnectionState.WildcardImplicit => "Covered by .* (implicit)",
        InspectorConnectionState.ElaborationIncomplete => "Elaboration incomplete",
        _ => "Connection unknown"
    };

    public string DetailText
    {
        get
        {
            var parts = new List<string>(4);
            if (Direction.Length > 0) parts.Add(Direction);
            // Width always fills a slot, using "width unknown" when empty, while direction appears
            // only if non-empty; DirectionState and WidthState are not consulted here.
            parts.Add(Width.Length > 0 ? Width : "width unknown");
            if (SignednessState == InspectorValueState.Known && Signedness.Length > 0)
                parts.Add(Signedness);
            return string.Join(" · ", parts);
        }
    }

    public string CopyText
    {
        get
        {
            var sb = new StringBuilder(96).Append(Name);
            if (Direction.Length > 0) sb.Append(' ').Append(Direction);
            if (DeclaredType is { Length: > 0 } t) sb.Append(' ').Append(t);
            if (Width.Length > 0) sb.Append(", ").Append(Width);
            if (SignednessState == InspectorValueState.Known && Signedness.Length > 0)
                sb.Append(", ").Append(Signedness);
            // An Unknown connection is left out of copied text instead of adding "Connection
            // unknown".
            if (ConnectionState != InspectorConnectionState.Unknown)
            {
                sb.Append(", ").Append(ConnectionText);
            }
            return sb.ToString();
        }
    }

    public string AccessibleName
    {
        get
        {
            // Here direction and width need both a Known state and a non-empty string, so a width
            // whose state is not Known is read as "width unknown" even if text is present.
            var sb = new StringBuilder(120).Append("Port ").Append(Name);
            sb.Append(", ")
                .Append(DirectionState == InspectorValueState.Known && Direction.Length > 0
                    ? Direction : "direction unknown");
            sb.Append(", ")
                .Append(WidthState == InspectorValueState.Known && Width.Length > 0
                    ? "width " + Width : "width unknown");
            if (SignednessState == InspectorValueState.Known && Signedness.Length > 0)
                sb.Append(", ").Append(Signedness);
            // Lower-casing lets the phrase sit mid-sentence, and it also lowers the connected
            // expression, so "Connected to Data_Q" is read as "connected to data_q".
            sb.Append(", ").Append(ConnectionText.ToLowerInvariant());
            return sb.ToString();
        }
    }
}
