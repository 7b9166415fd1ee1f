/*
 * Renders one node of a Gutenberg catalog tree as a navigation menu entry, then recurses into its
 * children. The tree arrives as a flat list in which each node points to its parent through
 * ParentId. Each instance picks its own children out of that list and renders each child as
 * another GutenbergNavNode, passing the whole list down. Nodes without children become plain links
 * to the catalog page, and the rest become expandable groups.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using NextUI.Blazor.Components;

namespace CyveRel.Components.Layout;

public class GutenbergNavNode : ComponentBase
{
    [Parameter, EditorRequired] public CyveRel.Services.Ebook.GutenbergCatalogNode Node { get; set; } = default!;
    [Parameter, EditorRequired] public IReadOnlyList<CyveRel.Services.Ebook.GutenbergCatalogNode> Nodes { get; set; } = Array.Empty<CyveRel.Services.Ebook.GutenbergCatalogNode>();

    /// <summary>
    /// Recomputed on every access by scanning all of Nodes for entries whose ParentId equals this
    /// node's Id, ignoring case. Children keep the order they have in Nodes.
    /// </summary>
    private List<CyveRel.Services.Ebook.GutenbergCatalogNode> Children => Nodes
        .Where(node => string.Equals(node.ParentId, Node.Id, StringComparison.OrdinalIgnoreCase))
        .ToList();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A node is a leaf when no entry names it as parent. A leaf links with NavLinkMatch.All,
        // so it is highlighted only when the URL matches its own page exactly.
        if (Children.Count == 0)
        {
            builder.OpenComponent<SxNavMenuLink>(0);
            builder.AddComponentParameter(1, "Text", BuildNodeText(Node));
            builder.AddComponentParameter(2, "Href", BuildNodeHref(Node.Id));
            builder.AddComponentParameter(3, "Match", NavLinkMatch.All);
            builder.AddComponentParameter(4, "IconName", ResolveNodeIcon(Node));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<SxNavMenuGroup>(5);
        builder.AddComponentParameter(6, "Text", BuildNodeText(Node));
        builder.AddComponentParameter(7, "IconName", ResolveNodeIcon(Node));
        builder.AddComponentParameter(8, "InitiallyExpanded", IsInitiallyExpandedNode(Node));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            foreach (var child in Children)
            {
                // Each child receives the same full Nodes list so that it can find its own
                // children in turn.
                content.OpenComponent<GutenbergNavNode>(10);
                content.AddComponentParameter(11, "Node", child);
                content.AddComponentParameter(12, "Nodes", Nodes);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Top-level nodes (null ParentId) start open, as does the node whose Id is exactly
    /// "top-ranking". That comparison is case-sensitive, unlike the parent matching.
    /// </summary>
    private static bool IsInitiallyExpandedNode(CyveRel.Services.Ebook.GutenbergCatalogNode node)
        => node.ParentId is null || string.Equals(node.Id, "top-ranking", StringComparison.Ordinal);

    /// <summary>
    /// The Id is percent-escaped into the query, so an Id of "a b" yields /gutenberg?node=a%20b.
    /// </summary>
    private static string BuildNodeHref(string nodeId) => $"/gutenberg?node={Uri.EscapeDataString(nodeId)}";

    private static string BuildNodeText(CyveRel.Services.Ebook.GutenbergCatalogNode node) => node.Name;

    /// <summary>
    /// Three fixed Ids choose their icon directly. Every other node falls back to its NodeType.
    /// </summary>
    private static string ResolveNodeIcon(CyveRel.Services.Ebook.GutenbergCatalogNode node)
        => node.Id switch
        {
            "top-ranking" => "book",
            "main-categories" => "books",
            "reading-lists" => "book-heart",
            _ => ResolveNodeIconByType(node.NodeType),
        };

    private static string ResolveNodeIconByType(CyveRel.Services.Ebook.GutenbergNodeType nodeType)
        => nodeType switch
        {
            CyveRel.Services.Ebook.GutenbergNodeType.TopRanking => "book",
            CyveRel.Services.Ebook.GutenbergNodeType.CategoryGroup => "books",
            CyveRel.Services.Ebook.GutenbergNodeType.Category => "book",
            CyveRel.Services.Ebook.GutenbergNodeType.ReadingListGroup => "books",
            CyveRel.Services.Ebook.GutenbergNodeType.ReadingList => "book",
            CyveRel.Services.Ebook.GutenbergNodeType.Root => "books",
            _ => "book"
        };
}
