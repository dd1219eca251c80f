// Stand-in for the HtmlAgilityPack.CssSelectors.NetCore package (not served by any registry): only the members this project calls.
using System.Text.RegularExpressions;

namespace HtmlAgilityPack.CssSelectors.NetCore;

/// <summary>
/// CSS selectors over HtmlAgilityPack, for the simple forms the project uses: a tag name and/or any
/// number of .class parts ("div.aio-button-center", ".alert.alert-info", "H1"), joined by the
/// descendant combinator (a space). Tag names match case-insensitively. Anything else throws
/// NotSupportedException.
/// </summary>
public static class QuerySelectorExtensions
{
    private static readonly Regex _compound = new(@"^(?<tag>\*|[A-Za-z][\w-]*)?(?:\.(?<class>[\w-]+))*$", RegexOptions.Compiled);

    public static HtmlNode? QuerySelector(this HtmlDocument document, string selector)
    {
        return document.DocumentNode.QuerySelector(selector);
    }

    public static IList<HtmlNode> QuerySelectorAll(this HtmlDocument document, string selector)
    {
        return document.DocumentNode.QuerySelectorAll(selector);
    }

    public static HtmlNode? QuerySelector(this HtmlNode node, string selector)
    {
        return node.QuerySelectorAll(selector).FirstOrDefault();
    }

    /// <summary>Matching descendants of node, in document order.</summary>
    public static IList<HtmlNode> QuerySelectorAll(this HtmlNode node, string selector)
    {
        var steps = Parse(selector);
        return node.Descendants()
            .Where(o => o.NodeType == HtmlNodeType.Element && Matches(o, steps))
            .ToList();
    }

    private sealed record Step(string? Tag, string[] Classes);

    private static Step[] Parse(string selector)
    {
        var parts = selector.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            throw new NotSupportedException("Empty selector.");
        }

        return parts.Select(part =>
        {
            var match = _compound.Match(part);
            if (!match.Success)
            {
                throw new NotSupportedException($"Selector part '{part}' is not supported.");
            }
            var tag = match.Groups["tag"].Success && match.Groups["tag"].Value != "*" ? match.Groups["tag"].Value : null;
            var classes = match.Groups["class"].Captures.Select(o => o.Value).ToArray();
            return new Step(tag, classes);
        }).ToArray();
    }

    /// <summary>
    /// The node must match the last step; each earlier step must match some ancestor, going
    /// outwards (taking the nearest match each time is enough for descendant-only chains).
    /// </summary>
    private static bool Matches(HtmlNode node, Step[] steps)
    {
        if (!Matches(node, steps[^1]))
        {
            return false;
        }

        var ancestor = node.ParentNode;
        for (var i = steps.Length - 2; i >= 0; i--)
        {
            while (ancestor is not null && !(ancestor.NodeType == HtmlNodeType.Element && Matches(ancestor, steps[i])))
            {
                ancestor = ancestor.ParentNode;
            }
            if (ancestor is null)
            {
                return false;
            }
            ancestor = ancestor.ParentNode;
        }
        return true;
    }

    private static bool Matches(HtmlNode node, Step step)
    {
        return (step.Tag is null || string.Equals(node.Name, step.Tag, StringComparison.OrdinalIgnoreCase))
            && step.Classes.All(node.HasClass);
    }
}
