using Microsoft.AspNetCore.Components;

namespace CyveRel.Components.Pages;

/// <summary>
/// The ebook library: the document library's page over the local library's ebook formats. A type
/// of its own, so moving between it and /doc-library builds a fresh page.
/// </summary>
[Route("/ebook-library")]
public class EbookLibrary : DocLibrary
{
}
