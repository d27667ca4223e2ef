using System.Text.Json;

namespace BestBackTester;

public sealed class BBT_DslConstExpression(JsonElement value) : BBT_DslExpression
{
    public override string Kind => "const";

    public JsonElement Value { get; } = value;

    /// <summary>The value as a number: true is 1, false is 0; null when it is neither.</summary>
    public decimal? NumericValue => Value.ValueKind switch
    {
        JsonValueKind.Number => Value.GetDecimal(),
        JsonValueKind.True => 1m,
        JsonValueKind.False => 0m,
        _ => null
    };
}
