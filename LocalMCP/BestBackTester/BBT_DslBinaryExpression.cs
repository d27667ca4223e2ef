namespace BestBackTester;

/// <summary>op: arithmetic (add, sub, mul, div), comparison (gt, lt, eq, ...) or logic (and, or).</summary>
public sealed class BBT_DslBinaryExpression(string op, BBT_DslExpression left, BBT_DslExpression right) : BBT_DslExpression
{
    public override string Kind => "binary";

    public string Op { get; } = op;

    public BBT_DslExpression Left { get; } = left;

    public BBT_DslExpression Right { get; } = right;

    public override IEnumerable<BBT_DslExpression> Children => [Left, Right];
}
