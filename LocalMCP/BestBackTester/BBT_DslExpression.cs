namespace BestBackTester;

/// <summary>A node of a DSL expression tree; one subclass per kind.</summary>
public abstract class BBT_DslExpression
{
    public abstract string Kind { get; }

    /// <summary>The child expressions of this node, in document order.</summary>
    public virtual IEnumerable<BBT_DslExpression> Children => [];

    /// <summary>This node and every node below it.</summary>
    public IEnumerable<BBT_DslExpression> DescendantsAndSelf()
    {
        yield return this;
        foreach (var child in Children)
        {
            foreach (var node in child.DescendantsAndSelf())
            {
                yield return node;
            }
        }
    }
}
