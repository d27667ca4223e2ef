/*
 * Crossover node of kind cross_up; Left and Right are held by its base.
 */
namespace BestBackTester;

public sealed class BBT_DslCrossUpExpression(BBT_DslExpression left, BBT_DslExpression right) : BBT_DslCrossExpression(left, right)
{
    public override string Kind => "cross_up";
}
