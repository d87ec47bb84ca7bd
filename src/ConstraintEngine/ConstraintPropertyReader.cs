using System.Collections.Generic;

namespace TalnoLor.ConstraintEngine;

/// <summary>
/// Reads the properties a <c>set_property</c> command sets: the name/value pairs of
/// <c>-dict {NAME value ...}</c>, or the leading positional <c>NAME value</c>.
/// </summary>
internal static class ConstraintPropertyReader
{
    public static IReadOnlyList<ConstraintProperty> PropertiesOf(ConstraintCommand command)
    {
        var properties = new List<ConstraintProperty>();
        if (command.Kind != ConstraintCommandKind.SetProperty)
            return properties;

        ConstraintArgument? dict = command.OptionValue("-dict");
        if (dict is not null)
        {
            List<ConstraintValueList.Word> words = ConstraintValueList.Split(dict);
            for (int i = 0; i + 1 < words.Count; i += 2)
                properties.Add(new ConstraintProperty(words[i].Text, words[i + 1].Text));
            return properties;
        }

        IReadOnlyList<ConstraintArgument> positional = command.PositionalArguments;
        if (positional.Count >= 2 && !positional[0].IsQuery && !positional[1].IsQuery)
            properties.Add(new ConstraintProperty(positional[0].Value, positional[1].Value));
        return properties;
    }
}
