namespace BestBackTester;

/// <summary>A crossover of Left over Right (kinds cross_up and cross_down); true at the crossing.</summary>
public abstract class BBT_DslCrossExpression(BBT_DslExpression left, BBT_DslExpression right) : BBT_DslExpression
{
    public BBT_DslExpression Left { get; } = left;

    public BBT_DslExpression Right { get; } = right;

    public override IEnumerable<BBT_DslExpression> Children => [Left, Right];
}
