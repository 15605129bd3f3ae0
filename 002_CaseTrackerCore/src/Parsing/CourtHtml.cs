/*
 * Shared HtmlAgilityPack helpers for the court parsers. They extract link targets, document link
 * lists and readable text from parsed nodes. VisibleText and Append render only visible text,
 * wrapping block elements in newlines. CleanText collapses that output through
 * CourtText.Normalize, while DocumentText keeps one normalized line per block. LinkUrl resolves
 * hrefs against the page URI and is reused per anchor by DocumentLinks.
 */
using HtmlAgilityPack;

namespace CaseTracker.Core.Parsing;

/// <summary>Small helpers shared by all court parsers.</summary>
internal static class CourtHtml
{
    /// <summary>
    /// Uses the first non-empty href on the node itself or any descendant anchor. With no href at
    /// all, it falls back to the node's text.
    /// </summary>
    public static string LinkUrl(HtmlNode node, Uri baseUri)
    {
        var href = node.DescendantsAndSelf("a").Select(a => a.GetAttributeValue("href", "")).FirstOrDefault(h => h.Length > 0);
        if (href is null) return CleanText(node);
        var decoded = HtmlEntity.DeEntitize(href).Trim();
        // Relative hrefs resolve against baseUri. An unparsable href, or any scheme other than
        // http or https (for example "javascript:"), yields an empty string rather than text.
        return Uri.TryCreate(baseUri, decoded, out var uri) && uri.Scheme is "https" or "http" ? uri.AbsoluteUri : "";
    }

    public static string CleanText(HtmlNode node) => CourtText.Normalize(VisibleText(node));

    /// <summary>
    /// Skips empty and "#" fragment hrefs and drops links whose absolute URL was already seen. A
    /// link's text is the first non-empty value among its visible text, its title, and its image's
    /// title and alt.
    /// </summary>
    public static List<Dictionary<string, string>> DocumentLinks(HtmlNode node, Uri baseUri)
    {
        var documents = new List<Dictionary<string, string>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var anchor in node.Descendants("a"))
        {
            var rawHref = HtmlEntity.DeEntitize(anchor.GetAttributeValue("href", "")).Trim();
            if (rawHref.Length == 0 || rawHref.StartsWith('#')) continue;
            var url = LinkUrl(anchor, baseUri);
            if (url.Length == 0 || !seen.Add(url)) continue;
            var image = anchor.Descendants("img").FirstOrDefault();
            var text = new[] { CleanText(anchor), anchor.GetAttributeValue("title", ""), image?.GetAttributeValue("title", ""), image?.GetAttributeValue("alt", "") }
                .Select(CourtText.Normalize).FirstOrDefault(value => value.Length > 0) ?? "";
            documents.Add(new() { ["url"] = url, ["text"] = text });
        }
        return documents;
    }

    /// <summary>
    /// Splits on the newlines inserted around block elements, normalizes each line and discards
    /// blank ones.
    /// </summary>
    public static string DocumentText(HtmlNode node) =>
        string.Join("\n", VisibleText(node).Split('\n').Select(CourtText.Normalize).Where(line => line.Length > 0));

    private static string VisibleText(HtmlNode node)
    {
        var text = new System.Text.StringBuilder();
        if (node is not null) Append(node, text);
        return HtmlEntity.DeEntitize(text.ToString());
    }

    /// <summary>
    /// Script, style, noscript, template and comment nodes contribute nothing. Block elements get a
    /// newline before and after their content so adjacent cells or paragraphs do not run together.
    /// </summary>
    private static void Append(HtmlNode node, System.Text.StringBuilder text)
    {
        if (node.NodeType == HtmlNodeType.Text) { text.Append(node.InnerText); return; }
        if (node.NodeType == HtmlNodeType.Comment || node.Name is "script" or "style" or "noscript" or "template") return;
        var block = node.Name is "br" or "tr" or "hr" or "li" or "ul" or "ol" or "td" or "th" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "p" or "div" or "pre" or "section" or "article" or "header" or "footer" or "table" or "blockquote";
        if (block) text.Append('\n');
        foreach (var child in node.ChildNodes) Append(child, text);
        if (block) text.Append('\n');
    }

    public static HtmlNode? FindByClass(HtmlNode node, string className) =>
        node.DescendantsAndSelf().FirstOrDefault(candidate => HasClass(candidate, className));

    /// <summary>
    /// Class matching is case-insensitive and splits only on spaces.
    /// </summary>
    public static bool HasClass(HtmlNode node, string className)
    {
        var classes = node.GetAttributeValue("class", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return classes.Contains(className, StringComparer.OrdinalIgnoreCase);
    }
}
