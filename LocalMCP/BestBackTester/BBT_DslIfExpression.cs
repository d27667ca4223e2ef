/*
 * Tree node of kind if with three children, which Children yields as Condition, Then, Else;
 * DescendantsAndSelf walks them in that order.
 */
namespace BestBackTester;

public sealed class BBT_DslIfExpression(BBT_DslExpression condition, BBT_DslExpression then, BBT_DslExpression @else) : BBT_DslExpression
{
    public override string Kind => "if";

    public BBT_DslExpression Condition { get; } = condition;

    public BBT_DslExpression Then { get; } = then;

    public BBT_DslExpression Else { get; } = @else;

    public override IEnumerable<BBT_DslExpression> Children => [Condition, Then, Else];
}
