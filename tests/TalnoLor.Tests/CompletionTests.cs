using TalnoLor.Completion;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Tests;

public class CompletionTests
{
    private static InstantiationCaretContext? At(string text, string marker)
    {
        int caret = text.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
        return InstantiationContextResolver.Resolve(HdlLexer.Lex(text, false).Tokens, caret);
    }

    [Fact]
    public void CaretInAnInstantiationIsPlacedInItsPortOrParameterList()
    {
        const string text = "module top; fifo #(.DEPTH(4), .W) u0 (.clk(clk), .din(d), .do); endmodule";

        InstantiationCaretContext? member = At(text, ".din(d), .");
        Assert.NotNull(member);
        Assert.Equal((InstantiationCaretKind.NamedPortOrPositionalValue, "fifo", "u0", true),
            (member!.Kind, member.ModuleType, member.InstanceName, member.DotAlreadyTyped));
        Assert.Equal(["clk", "din"], member.UsedNames.Order());

        InstantiationCaretContext? value = At(text, ".din(");
        Assert.Equal((InstantiationCaretKind.ConnectionValue, "din"), (value!.Kind, value.MemberName));

        InstantiationCaretContext? parameter = At(text, ".DEPTH(4), .W");
        Assert.Equal((InstantiationCaretKind.ParameterName, "fifo"), (parameter!.Kind, parameter.ModuleType));
        Assert.True(parameter.IsMemberNamePosition);
    }

    [Fact]
    public void CaretOutsideAnInstantiationHasNoContext()
    {
        const string text = "module top(input a, output y); assign y = f(a, ";
        Assert.Null(At(text, "module top("));
        Assert.Null(At(text, "f(a, "));
        Assert.Null(At("module m; sub u0 (.a(x)); assign y = ", "assign y = "));
    }
}
