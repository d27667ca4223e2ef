/*
 * Tree node of kind ema with one child expression and an integer Period, both set by the parser.
 */
namespace BestBackTester;

public sealed class BBT_DslEmaExpression(BBT_DslExpression expr, int period) : BBT_DslExpression
{
    public override string Kind => "ema";

    public BBT_DslExpression Expr { get; } = expr;

    public int Period { get; } = period;

    public override IEnumerable<BBT_DslExpression> Children => [Expr];
}
