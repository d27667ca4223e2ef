namespace BestBackTester;

public sealed class BBT_DslCrossUpExpression(BBT_DslExpression left, BBT_DslExpression right) : BBT_DslExpression
{
    public override string Kind => "cross_up";

    public BBT_DslExpression Left { get; } = left;

    public BBT_DslExpression Right { get; } = right;

    public override IEnumerable<BBT_DslExpression> Children => [Left, Right];
}
