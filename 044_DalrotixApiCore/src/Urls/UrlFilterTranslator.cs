using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using static Dalrotix.Core.QueryBuilder.QueryFilter;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Public snake_case filter DSL -> internal <see cref="Rule"/> tree. The two
/// shapes are structurally identical; the seam exists so the public contract
/// can evolve independently of the internal rule format.
/// </summary>
public static class UrlFilterTranslator
{
    public static Rule? Translate(FilterRule? filter)
    {
        if (filter is null) return null;

        Rule root = TranslateNode(filter);

        // Wrap a bare leaf so callers can pass a single condition through the
        // same path as a composite tree.
        if (root.Rules is not null && root.Rules.Count > 0)
        {
            return root;
        }

        // A node without child rules becomes the only child of an AND group, so the returned root
        // is always a group.
        return new Rule
        {
            Condition = "AND",
            Rules = [root],
        };
    }

    private static Rule TranslateNode(FilterRule node)
    {
        // Id mirrors Field because the internal rule format carries both.
        Rule rule = new()
        {
            Id = node.Field,
            Field = node.Field,
            Operator = node.Operator,
            Value = node.Value,
            Condition = node.Condition,
        };

        // An empty child list is left unset, so an empty group translates like a leaf and
        // Translate wraps it.
        if (node.Rules is not null && node.Rules.Count > 0)
        {
            rule.Rules = node.Rules.Select(TranslateNode).ToList();
        }

        return rule;
    }
}
