/*
 * Rolling-window node whose Kind is always rolling, even for the alias kinds. The parser passes as
 * Operator either the alias suffix (mean or std) or the op field, lower-cased.
 */
namespace BestBackTester;

/// <summary>kind rolling (with "op"), or its aliases rolling_mean / rolling_std.</summary>
public sealed class BBT_DslRollingExpression(string @operator, BBT_DslExpression expr, string windowUnit, int windowSize) : BBT_DslExpression
{
    public override string Kind => "rolling";

    public string Operator { get; } = @operator;

    public BBT_DslExpression Expr { get; } = expr;

    public string WindowUnit { get; } = windowUnit;

    public int WindowSize { get; } = windowSize;

    public override IEnumerable<BBT_DslExpression> Children => [Expr];
}
