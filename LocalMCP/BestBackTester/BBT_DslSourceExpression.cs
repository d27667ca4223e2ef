/*
 * Leaf node of kind source: a data source plus an optional field, with no children.
 */
namespace BestBackTester;

public sealed class BBT_DslSourceExpression(string dataSource, string? field) : BBT_DslExpression
{
    public override string Kind => "source";

    public string DataSource { get; } = dataSource;

    public string? Field { get; } = field;
}
