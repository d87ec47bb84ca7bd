/*
 * Builds the inspector panel's data for one design unit, either a module or interface definition
 * or one elaborated instance of it. The definition path binds the module's own default parameters
 * once and reuses them for every parameter row and every port width, so a binding failure degrades
 * those values to unresolved instead of failing the projection. The instance path takes non-local
 * parameter rows from BuildParameterBindings, appends local parameters, and pairs each elaborated
 * port with what its instantiation's connection list says through ReadConnections and
 * InstanceConnections.For. Each list is cut at MaxRows, and Truncation adds a count sentence to
 * the list's note from the full, uncut total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector
{
    /// <summary>
    /// Projects an RtlProject model into an <see cref="InspectorDesignUnitData"/>. The one place
    /// where ownership is decided: a value belongs to a design unit iff the
    /// corresponding row is in that unit's own model.
    /// Filler rule: <see cref="InspectorValueState.NotApplicable"/> on a definition
    /// row only (there is no instance to differ from), <see cref="InspectorValueState.Unresolved"/>
    /// anywhere a width is genuinely computed and comes back unknown, and
    /// <see cref="InspectorValueState.Unknown"/> for everything else.
    /// </summary>
    internal static class InspectorProjectProjection
    {
        /// <summary>
        /// The row cap. A port or parameter list is not attacker-bounded, so 3,000
        /// generated ports must not put 3,000 controls on the panel.
        /// </summary>
        internal const int MaxRows = 500;

        /// <summary>
        /// Notes shown above the parameter and port lists: FromDefinition uses the definition pair,
        /// FromInstance the instance pair, and Truncation may append a row-count sentence to any of
        /// them.
        /// </summary>
        internal const string DefinitionParametersNote =
            "Declared defaults. Select an instance to see effective elaborated values.";
        internal const string DefinitionPortsNote =
            "Widths are computed with this module's own default parameters. "
            + "An instance that overrides them will differ.";
        internal const string InstanceParametersNote =
            "Effective elaborated values for this instance.";
        internal const string InstancePortsNote =
            "Effective elaborated widths for this instance. Connection status is read "
            + "from the instantiation as written; RTLStation does not check whether a "
            + "connection is valid here.";
        /// <summary>
        /// Set as the partial reason only by InstancePorts, when the elaborated port list is empty
        /// but a definition exists to fall back on.
        /// </summary>
        internal const string ElaborationIncompleteNote =
            "Elaboration did not produce port data for this instance, so declared "
            + "information is shown.";

        /// <summary>
        /// Builds the definition view: parameter rows carry declared defaults only, and port widths
        /// come from this module's own defaults, so nothing here depends on any instance.
        /// </summary>
        public static InspectorDesignUnitData FromDefinition(
            RtlProjectModuleDefinition definition,
            RtlProjectModuleIndex index)
        {
            // Maps each parameter name to its computed default; a null value means that default
            // could not be computed.
            IReadOnlyDictionary<string, long?> ownDefaults;
            string partial = null;
            // Only these three exception types are absorbed; any other exception from binding
            // propagates to the caller.
            try
            {
                ownDefaults = RtlProjectElaborationService.GetOwnDefaults(definition, index);
            }
            catch (Exception exc) when (exc is InvalidOperationException
                or KeyNotFoundException or OverflowException)
            {
                // An empty map with the same ordinal comparer makes every lookup below miss, so
                // every numeric default shows as null and parameter-dependent widths come back
                // unresolved.
                ownDefaults = new Dictionary<string, long?>(StringComparer.Ordinal);
                partial = "Default parameter values could not be bound, so dependent widths are unresolved.";
            }

            var parameters = new List<InspectorParameterSummary>();
            // Localparams are included here too; KindLabelFor labels them, and the full Parameters
            // count is passed to Truncation later.
            foreach (RtlProjectParameterDeclaration parameter in definition.Parameters.Take(MaxRows))
            {
                // Type parameters show their default type text, with empty text becoming null;
                // value parameters go through Format, so a bound default of 8 shows as "8" and a
                // missing or null one shows as null.
                string defaultValue = parameter.IsTypeParameter
                    ? (parameter.DefaultTypeText.Length > 0 ? parameter.DefaultTypeText : null)
                    : Format(ownDefaults.TryGetValue(parameter.Name, out long? value) ? value : null);
                parameters.Add(new InspectorParameterSummary
                {
                    Name = parameter.Name,
                    KindLabel = KindLabelFor(parameter),
                    IsTypeParameter = parameter.IsTypeParameter,
                    DeclaredType = parameter.IsTypeParameter ? parameter.DefaultTypeText : null,
                    DefaultValue = defaultValue,
                    // A definition has no instance to override it.
                    EffectiveState = InspectorValueState.NotApplicable,
                    Link = SiteOf(definition.FilePath, parameter.Line, parameter.Column),
                });
            }

            // Every port is computed from the same ownDefaults map, so one failed binding affects
            // all widths consistently.
            var ports = new List<InspectorPortSummary>();
            foreach (RtlProjectPortDeclaration port in definition.Ports.Take(MaxRows))
                ports.Add(DefinitionPort(port, ownDefaults, index, definition));

            // The notes are given the full declared counts, so a module with 600 parameters gets
            // the parameters note followed by "Showing the first 500 of 600."
            return new InspectorDesignUnitData
            {
                Name = definition.Name,
                KindLabel = definition.IsInterface ? "Interface" : "Module",
                IsInstance = false,
                DefinitionSite = SiteOf(definition.FilePath, definition.Line, definition.Column),
                Parameters = parameters,
                Ports = ports,
                ParametersNote = Truncation(DefinitionParametersNote, definition.Parameters.Count),
                PortsNote = Truncation(DefinitionPortsNote, definition.Ports.Count),
                ElaborationStatus = "Not applicable - this is a definition, not an instance.",
                PartialReason = partial,
            };
        }

        /// <summary>
        /// Computes one definition port row; width and signedness are resolved separately, so a
        /// failure in one only degrades its own field.
        /// </summary>
        private static InspectorPortSummary DefinitionPort(
            RtlProjectPortDeclaration port,
            IReadOnlyDictionary<string, long?> defaults,
            RtlProjectModuleIndex index,
            RtlProjectModuleDefinition definition)
        {
            // A null returned by the calculator and a caught exception both end as a null width,
            // which the row shows as "Unresolved".
            long? width;
            try
            {
                // Evaluated with this module's defaults, which is why DefinitionPortsNote warns
                // that an overriding instance can differ.
                width = RtlProjectWidthCalculator
                    .ComputePortTypeWidth(port, defaults, index, definition);
            }
            catch (Exception exc) when (exc is InvalidOperationException or OverflowException)
            {
                width = null;
            }

            // Signedness catches KeyNotFoundException rather than OverflowException, unlike the
            // width step above.
            HdlSignedness signedness;
            try
            {
                // Resolves signedness from the port's written type text against the index.
                signedness = RtlProjectWidthCalculator
                    .ResolveNamedTypeSignedness(port.TypeText, index, definition);
            }
            catch (Exception exc) when (exc is InvalidOperationException or KeyNotFoundException)
            {
                signedness = HdlSignedness.Unknown;
            }

            // Signed and Unsigned become known text; every other value, including Unknown from the
            // catch, shows as "Unknown".
            var (signednessText, signednessState) = DescribeSignedness(signedness);

            // A definition has no instantiation to read, so the connection state is fixed at
            // NotApplicableAtDefinition.
            return new InspectorPortSummary
            {
                Name = port.Name,
                Direction = port.Direction,
                DirectionState = IsKnownDirection(port.Direction)
                    ? InspectorValueState.Known : InspectorValueState.Unknown,
                DeclaredType = port.TypeText.Length > 0 ? port.TypeText : null,
                // A known "0" is not a synonym for "unknown" and rendering it as one would make
                // the panel contradict the editor.
                Width = width is long w ? InspectorSnapshotBuilder.FormatBits(w) : "Unresolved",
                WidthState = width.HasValue
                    ? InspectorValueState.Known : InspectorValueState.Unresolved,
                Signedness = signednessText,
                SignednessState = signednessState,
                ConnectionState = InspectorConnectionState.NotApplicableAtDefinition,
                Link = SiteOf(definition.FilePath, port.Line, port.Column),
            };
        }

        /// <summary>
        /// Builds the instance view; ResolvedDefinition can be null, and then the parameter list is
        /// empty, ports come only from elaboration, and the status reports the unit as unresolved.
        /// </summary>
        public static InspectorDesignUnitData FromInstance(
            RtlProjectElaboratedInstance elaborated,
            RtlProjectModuleIndex index)
        {
            RtlProjectInstanceReference reference = elaborated.Instance;
            // Every later use of definition in this method is null-guarded because an unresolved
            // instance type leaves it null.
            RtlProjectModuleDefinition definition = reference.ResolvedDefinition;

            var parameters = definition == null
                ? new List<InspectorParameterSummary>()
                : InstanceParameters(elaborated, definition, index);

            // Connections are read from the parse nodes before the ports are built, because every
            // port row needs its connection answer.
            InstanceConnections connections = ReadConnections(reference);
            // InstancePorts sets partial only when it falls back to declared ports.
            var ports = InstancePorts(elaborated, definition, connections, out var partial);

            // Name is the instance's type while InstanceName is its display name; empty path and
            // parent name become null so the panel can omit them.
            return new InspectorDesignUnitData
            {
                Name = reference.InstanceType,
                KindLabel = definition != null && definition.IsInterface
                    ? "Interface instance" : "Module instance",
                IsInstance = true,
                InstanceName = reference.DisplayName,
                InstancePath = elaborated.InstancePath.Length > 0 ? elaborated.InstancePath : null,
                InstanceSite = SiteOf(reference.FilePath, reference.Line, reference.Column),
                DefinitionSite = definition == null ? null
                    : SiteOf(definition.FilePath, definition.Line, definition.Column),
                ParentModuleName = reference.ParentModuleName.Length > 0
                    ? reference.ParentModuleName : null,
                Parameters = parameters,
                Ports = ports,
                ParametersNote = Truncation(InstanceParametersNote,
                    definition == null ? parameters.Count : definition.Parameters.Count),
                PortsNote = Truncation(InstancePortsNote, elaborated.Ports.Count > 0
                    ? elaborated.Ports.Count : definition?.Ports.Count ?? 0),
                ElaborationStatus = definition == null
                    ? "Unresolved - no project file declares this design unit."
                    : "Elaborated",
                PartialReason = partial,
            };
        }

        /// <summary>
        /// Builds instance parameter rows in two passes, non-local bindings first and local
        /// parameters second, sharing one MaxRows budget.
        /// </summary>
        private static List<InspectorParameterSummary> InstanceParameters(
            RtlProjectElaboratedInstance elaborated,
            RtlProjectModuleDefinition definition,
            RtlProjectModuleIndex index)
        {
            var rows = new List<InspectorParameterSummary>();
            foreach (HdlParameterOverrideInfo binding
                     in BuildParameterBindings(elaborated, index).Take(MaxRows))
            {
                // Maps the binding's symbol state onto the panel's state; only a known binding
                // keeps its effective value text.
                var (state, value) = binding.EffectiveState switch
                {
                    HdlSymbolInfoState.Known => (InspectorValueState.Known, binding.EffectiveValue),
                    HdlSymbolInfoState.Unresolved => (InspectorValueState.Unresolved, (string)null),
                    _ => (InspectorValueState.Unknown, (string)null),
                };
                // Looks up the declaration by exact name to learn whether the binding is a type
                // parameter; with no match the row is treated as an ordinary parameter.
                RtlProjectParameterDeclaration declaration = definition.Parameters
                    .FirstOrDefault(p => string.Equals(p.Name, binding.Name, StringComparison.Ordinal));
                bool isType = declaration != null && declaration.IsTypeParameter;
                // DiffersFromDefault is true only for a known value whose text is not the
                // non-empty default text: default "8" with effective "16" gives true, "8" and "8"
                // gives false, and an unresolved value or a null default gives false.
                rows.Add(new InspectorParameterSummary
                {
                    Name = binding.Name,
                    KindLabel = isType ? "type parameter" : "parameter",
                    IsTypeParameter = isType,
                    DeclaredType = isType ? declaration.DefaultTypeText : null,
                    DefaultValue = binding.DeclaredDefault,
                    OverrideExpression = binding.OverrideExpression,
                    EffectiveValue = value,
                    EffectiveState = state,
                    // A difference computed from two texts.
                    DiffersFromDefault = state == InspectorValueState.Known
                        && binding.DeclaredDefault is { Length: > 0 }
                        && !string.Equals(binding.DeclaredDefault, value, StringComparison.Ordinal),
                    Link = SiteOf(definition.FilePath,
                        LineOfParameter(definition, binding.Name),
                        ColumnOfParameter(definition, binding.Name)),
                });
            }

            // Localparams are not overridable and are not in the elaborated list at all - still owned.
            foreach (RtlProjectParameterDeclaration local in definition.Parameters
                         .Where(p => p.IsLocalparam).Take(MaxRows - rows.Count))
            {
                // A localparam counts as known only when elaboration recorded it and its value is
                // not null; its row has no default or override.
                bool known = elaborated.ParameterValues.TryGetValue(local.Name, out long? value)
                    && value.HasValue;
                rows.Add(new InspectorParameterSummary
                {
                    Name = local.Name,
                    KindLabel = "local parameter",
                    EffectiveValue = known ? Format(value) : null,
                    EffectiveState = known ? InspectorValueState.Known : InspectorValueState.Unresolved,
                    Link = SiteOf(definition.FilePath, local.Line, local.Column),
                });
            }

            return rows;
        }

        /// <summary>
        /// Builds instance port rows, preferring elaborated facts and falling back to declared
        /// ports when elaboration produced none.
        /// </summary>
        private static List<InspectorPortSummary> InstancePorts(
            RtlProjectElaboratedInstance elaborated,
            RtlProjectModuleDefinition definition,
            InstanceConnections connections,
            out string partial)
        {
            // Stays null unless the fallback path below runs.
            partial = null;
            var rows = new List<InspectorPortSummary>();

            if (elaborated.Ports.Count == 0)
            {
                // When elaboration produced no ports, show declared facts from the
                // module and say that is what is shown and why.
                if (definition == null)
                    return rows;
                // In the fallback no width or signedness is computed; rows are marked Unresolved
                // and Unknown, and the connection state is ElaborationIncomplete whatever the
                // connection list says.
                partial = ElaborationIncompleteNote;
                foreach (RtlProjectPortDeclaration port in definition.Ports.Take(MaxRows))
                    rows.Add(new InspectorPortSummary
                    {
                        Name = port.Name,
                        Direction = port.Direction,
                        DirectionState = IsKnownDirection(port.Direction)
                            ? InspectorValueState.Known : InspectorValueState.Unknown,
                        DeclaredType = port.TypeText.Length > 0 ? port.TypeText : null,
                        Width = "Unresolved",
                        WidthState = InspectorValueState.Unresolved,
                        Signedness = "Unknown",
                        SignednessState = InspectorValueState.Unknown,
                        ConnectionState = InspectorConnectionState.ElaborationIncomplete,
                        Link = SiteOf(definition.FilePath, port.Line, port.Column),
                    });
                return rows;
            }

            // Stops at MaxRows; the full elaborated count still reaches the note through
            // FromInstance.
            for (int i = 0; i < elaborated.Ports.Count && i < MaxRows; i++)
            {
                RtlProjectElaboratedPort port = elaborated.Ports[i];
                // The declaration supplies only the type text and the source link; it is null when
                // there is no definition or no port of that exact name.
                RtlProjectPortDeclaration declared = definition?.Ports
                    .FirstOrDefault(p => string.Equals(p.Name, port.Name, StringComparison.Ordinal));
                var (signedness, signednessState) = DescribeSignedness(port.Signedness);
                // The index i in the elaborated list is the ordinal used for positional
                // connections, so the first elaborated port takes the first positional entry.
                InstanceConnectionAnswer answer = connections.For(port.Name, i);

                rows.Add(new InspectorPortSummary
                {
                    Name = port.Name,
                    Direction = port.Direction,
                    DirectionState = IsKnownDirection(port.Direction)
                        ? InspectorValueState.Known : InspectorValueState.Unknown,
                    DeclaredType = declared?.TypeText is { Length: > 0 } ? declared.TypeText : null,
                    // A known "0" is real information and rendering it as
                    // "Unresolved" would contradict the editor.
                    Width = port.Width is long effectiveWidth
                        ? InspectorSnapshotBuilder.FormatBits(effectiveWidth) : "Unresolved",
                    WidthState = port.Width.HasValue
                        ? InspectorValueState.Known : InspectorValueState.Unresolved,
                    Signedness = signedness,
                    SignednessState = signednessState,
                    ConnectionState = answer.State,
                    ConnectedExpression = answer.Expression,
                    Link = declared is null || definition is null ? null
                        : SiteOf(definition.FilePath, declared.Line, declared.Column),
                });
            }

            return rows;
        }

        /// <summary>
        /// What the instantiation's connection list actually says about each port.
        /// The parser is the single reader of these lists - this projection consumes
        /// the nodes it produced rather than re-tokenising.
        /// </summary>
        internal static InstanceConnections ReadConnections(RtlProjectInstanceReference reference)
        {
            // Without an instantiation node nothing is known, and None makes For answer Unknown
            // for every port.
            HdlModuleInstantiationNode instantiation = reference.InstantiationNode;
            if (instantiation == null)
                return InstanceConnections.None;

            // One instantiation statement can hold several instances; the child whose name matches
            // the reference is preferred, otherwise the first instance child is used.
            HdlModuleInstanceNode instance = instantiation.Children
                .OfType<HdlModuleInstanceNode>()
                .FirstOrDefault(n => string.Equals(n.InstanceName, reference.InstanceName,
                    StringComparison.Ordinal))
                ?? instantiation.Children.OfType<HdlModuleInstanceNode>().FirstOrDefault();

            // No instance node still keeps the statement's wildcard flag, so ports can still
            // report a wildcard connection.
            if (instance is null)
                return InstanceConnections.None with { HasWildcard = instantiation.HasWildcardConnection };

            // Named entries are keyed by exact formal name; positional entries keep their written
            // order for lookup by ordinal.
            var named = new Dictionary<string, HdlPortConnectionNode>(StringComparer.Ordinal);
            var positional = new List<HdlPortConnectionNode>();
            bool any = false;
            foreach (HdlPortConnectionNode connection in instance.Children.OfType<HdlPortConnectionNode>())
            {
                // Any entry sets the flag, even one with empty actual text, so For can tell an
                // omitted port from a statement with no list at all.
                any = true;
                // Entries with a formal name are named; the rest are positional. A
                // positional list longer than the design's port count leaves the excess
                // attached to no port.
                string name = connection.FormalName;
                // A repeated formal name overwrites the earlier entry, so the last one written
                // wins.
                if (name is { Length: > 0 })
                    named[name] = connection;
                else
                    positional.Add(connection);
            }
            // The wildcard flag comes from the whole statement, not from the chosen instance node.
            return new InstanceConnections(named, positional,
                instantiation.HasWildcardConnection, any);
        }

        /// <summary>
        /// One instance-port connection answer, as produced by <see cref="InstanceConnections.For"/>.
        /// </summary>
        internal readonly record struct InstanceConnectionAnswer(
            InspectorConnectionState State,
            string Expression,
            InspectorConnectionForm Form,
            HdlPortConnectionNode Node);

        /// <summary>
        /// What one instance's connection list names, split into named and positional entries.
        /// </summary>
        internal readonly record struct InstanceConnections(
            IReadOnlyDictionary<string, HdlPortConnectionNode> Named,
            IReadOnlyList<HdlPortConnectionNode> Positional,
            bool HasWildcard,
            bool HasAnyConnectionList)
        {
            /// <summary>
            /// Empty lists with both flags false, so For on None always returns the Unknown answer.
            /// </summary>
            public static readonly InstanceConnections None = new(
                new Dictionary<string, HdlPortConnectionNode>(StringComparer.Ordinal),
                Array.Empty<HdlPortConnectionNode>(),
                false,
                false);

            /// <summary>
            /// Checks in fixed order: named entry, then positional entry, then wildcard, then
            /// omitted, else unknown; with named entry a and a wildcard, port a is Connected to its
            /// text and port b is WildcardImplicit.
            /// </summary>
            public InstanceConnectionAnswer For(string name, int ordinal)
            {
                // A named entry with empty actual text is reported as explicitly unconnected
                // rather than connected.
                if (Named.TryGetValue(name, out HdlPortConnectionNode named))
                    return named.ActualText.Length > 0
                        ? new InstanceConnectionAnswer(InspectorConnectionState.Connected, named.ActualText,
                            InspectorConnectionForm.Named, named)
                        : new InstanceConnectionAnswer(InspectorConnectionState.ExplicitlyUnconnected, null,
                            InspectorConnectionForm.ExplicitlyUnconnected, named);

                // Positional entries count only when there are no named entries, so in a mixed
                // list only the named entries are used; an ordinal past the positional list falls
                // through.
                if (Named.Count == 0 && ordinal < Positional.Count)
                {
                    HdlPortConnectionNode positional = Positional[ordinal];
                    return positional.ActualText.Length > 0
                        ? new InstanceConnectionAnswer(InspectorConnectionState.Connected, positional.ActualText,
                            InspectorConnectionForm.Ordered, positional)
                        : new InstanceConnectionAnswer(InspectorConnectionState.ExplicitlyUnconnected, null,
                            InspectorConnectionForm.ExplicitlyUnconnected, positional);
                }

                // The wildcard covers every port not answered by a named or positional entry.
                if (HasWildcard)
                    return new InstanceConnectionAnswer(InspectorConnectionState.WildcardImplicit, null,
                        InspectorConnectionForm.ImplicitWildcard, null);

                // A list that exists but does not mention the port gives Omitted; with no list at
                // all the state stays Unknown.
                return HasAnyConnectionList
                    ? new InstanceConnectionAnswer(InspectorConnectionState.Unconnected, null,
                        InspectorConnectionForm.Omitted, null)
                    : new InstanceConnectionAnswer(InspectorConnectionState.Unknown, null,
                        InspectorConnectionForm.Unknown, null);
            }
        }

        /// <summary>
        /// The SAME <see cref="HdlParameterOverrideInfo"/> binding pipeline the editor path uses
        /// (RtlSymbolEditorSession.BuildParameterOverrides), not a re-derivation: declared
        /// default, override expression, effective value, and a location that is genuinely null
        /// for inherited bindings and genuinely the written range otherwise.
        /// </summary>
        internal static IReadOnlyList<HdlParameterOverrideInfo> BuildParameterBindings(
            RtlProjectElaboratedInstance elaborated,
            RtlProjectModuleIndex moduleIndex)
        {
            // An unresolved instance type has no parameters to bind, so the result is empty.
            RtlProjectModuleDefinition definition = elaborated.Instance.ResolvedDefinition;
            if (definition is null)
                return Array.Empty<HdlParameterOverrideInfo>();

            // Binds the same own defaults as FromDefinition; here a failure only empties the map,
            // and no partial reason is recorded.
            IReadOnlyDictionary<string, long?> ownDefaults;
            try
            {
                ownDefaults = RtlProjectElaborationService.GetOwnDefaults(definition, moduleIndex);
            }
            catch (Exception exc) when (exc is InvalidOperationException or KeyNotFoundException or OverflowException)
            {
                ownDefaults = new Dictionary<string, long?>(StringComparer.Ordinal);
            }

            // Maps an overridden parameter's name to its raw override text and whether it was
            // given by position.
            var overrides = new Dictionary<string, (string RawText, bool Positional)>(StringComparer.Ordinal);
            HdlModuleInstantiationNode instantiation = elaborated.Instance.InstantiationNode;
            if (instantiation is not null)
            {
                // Positional overrides are matched to non-local parameters in declaration order:
                // with parameters A, localparam L and B, an override list of 4 and 8 sets A to "4"
                // and B to "8" and skips L.
                var orderedIdentifierParameters = definition.Parameters
                    .Where(p => !p.IsLocalparam).ToList();
                int orderedIndex = 0;
                // A name list longer than the raw-text list gives the extra overrides an empty raw
                // text.
                for (int i = 0; i < instantiation.ParameterOverrideNames.Count; i++)
                {
                    string overrideName = instantiation.ParameterOverrideNames[i];
                    string rawText = i < instantiation.ParameterOverrideRawTexts.Count
                        ? instantiation.ParameterOverrideRawTexts[i] : "";
                    // A null name marks a positional entry; positional entries beyond the last
                    // non-local parameter are ignored, and a repeated name keeps the last text.
                    if (overrideName is not null)
                        overrides[overrideName] = (rawText, false);
                    else if (orderedIndex < orderedIdentifierParameters.Count)
                    {
                        overrides[orderedIdentifierParameters[orderedIndex].Name] = (rawText, true);
                        orderedIndex++;
                    }
                }
            }

            var result = new List<HdlParameterOverrideInfo>();
            RtlProjectInstanceReference reference = elaborated.Instance;
            // Every overridden binding shares this location, built from the instance reference's
            // file, line and column.
            HdlSymbolLocation overrideSite = new(reference.FilePath, reference.Line,
                reference.Column, reference.Column > 0, false, false);
            foreach (RtlProjectParameterDeclaration parameter in definition.Parameters)
            {
                // Localparams cannot be overridden, so they get no binding; InstanceParameters
                // adds them separately.
                if (parameter.IsLocalparam)
                    continue;
                // A miss leaves the default tuple with a null RawText, so hasOverride is false; a
                // hit always has non-null text, even if it is empty.
                overrides.TryGetValue(parameter.Name, out var overrideEntry);
                bool hasOverride = overrideEntry.RawText is not null;
                // The declared default is worked out exactly as in FromDefinition, so both views
                // show the same default text.
                string declaredDefault = parameter.IsTypeParameter
                    ? (parameter.DefaultTypeText.Length > 0 ? parameter.DefaultTypeText : null)
                    : Format(ownDefaults.TryGetValue(parameter.Name, out long? value) ? value : null);
                string effectiveValue;
                HdlSymbolInfoState effectiveState;
                if (parameter.IsTypeParameter)
                {
                    // A type parameter's effective value is the elaborated type text; a missing or
                    // empty text makes it Unresolved.
                    effectiveValue = elaborated.TypeParameterValues.TryGetValue(parameter.Name, out string typeValue)
                        && typeValue.Length > 0 ? typeValue : null;
                    effectiveState = effectiveValue is null ? HdlSymbolInfoState.Unresolved : HdlSymbolInfoState.Known;
                }
                else
                {
                    // A numeric value is known only when elaboration recorded a non-null number,
                    // which is then formatted in invariant culture.
                    effectiveValue = elaborated.ParameterValues.TryGetValue(parameter.Name, out long? numeric)
                        && numeric.HasValue ? Format(numeric) : null;
                    effectiveState = effectiveValue is null ? HdlSymbolInfoState.Unresolved : HdlSymbolInfoState.Known;
                }
                // An override with empty raw text still counts as an override but has a null
                // override expression, and only overridden bindings get a location.
                result.Add(new HdlParameterOverrideInfo(
                    parameter.Name,
                    hasOverride,
                    overrideEntry.Positional,
                    declaredDefault,
                    hasOverride && overrideEntry.RawText.Length > 0 ? overrideEntry.RawText : null,
                    effectiveValue,
                    effectiveState,
                    hasOverride ? overrideSite : null));
            }
            return result;
        }

        /// <summary>
        /// Invariant culture keeps the text the same whatever the current culture, so -12 always
        /// formats as "-12"; a null input gives null.
        /// </summary>
        internal static string Format(long? value) =>
            value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// Same kind-label choice the symbol editor uses (RtlSymbolEditorSession.FormatParameterWhere):
        /// the parser's declaration kind, NOT the literal word used at a use site, so this never
        /// contradicts that editor path.
        /// </summary>
        private static string KindLabelFor(RtlProjectParameterDeclaration parameter)
        {
            // The type-parameter check comes first, so a parameter flagged both ways is labelled
            // as a type parameter.
            if (parameter.IsTypeParameter)
                return "type parameter";
            return parameter.IsLocalparam ? "local parameter" : "parameter";
        }

        /// <summary>
        /// The match is exact and case-sensitive, so any other spelling of a direction counts as
        /// unknown.
        /// </summary>
        private static bool IsKnownDirection(string direction) =>
            direction is "input" or "output" or "inout" or "ref";

        /// <summary>
        /// Anything other than Signed or Unsigned is shown as "Unknown" with the Unknown state.
        /// </summary>
        private static (string, InspectorValueState) DescribeSignedness(HdlSignedness signedness) =>
            signedness switch
            {
                HdlSignedness.Signed => ("signed", InspectorValueState.Known),
                HdlSignedness.Unsigned => ("unsigned", InspectorValueState.Known),
                _ => ("Unknown", InspectorValueState.Unknown),
            };

        /// <summary>
        /// Returns null instead of a link when there is no file path or when the line is zero or
        /// negative.
        /// </summary>
        private static InspectorSourceLink SiteOf(string filePath, int line, int column)
        {
            // 1-based parser coordinates; a missing one means "no site for this row", not a
            // false positive - the same rule the file and module rows already apply.
            if (filePath is null || filePath.Length <= 0 || line <= 0)
                return null;
            // The column is not checked, so a column of zero still produces a link to the start of
            // the line.
            return new InspectorSourceLink(filePath, line, column, true);
        }

        private static int LineOfParameter(RtlProjectModuleDefinition definition, string name) =>
            definition.Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal))?.Line ?? 0;

        /// <summary>
        /// Uses the same first exact-name match as LineOfParameter, so line and column always come
        /// from one declaration.
        /// </summary>
        private static int ColumnOfParameter(RtlProjectModuleDefinition definition, string name) =>
            definition.Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal))?.Column ?? 0;

        /// <summary>
        /// Totals up to 500 return the note unchanged; a total of 501 appends "Showing the first
        /// 500 of 501."
        /// </summary>
        private static string Truncation(string note, int total) =>
            total <= MaxRows
                ? note
                : string.Create(CultureInfo.InvariantCulture,
                    $"{note} Showing the first {MaxRows} of {total}.");
    }
}
