using Microsoft.AspNetCore.Components;

namespace CyveRel.Components.Pages;

// The browse pages of My Library and the document library: each a type of its own, as
// EbookLibrary is, so moving between sections for the same dimension builds a fresh page.

[Route("/my-library/browse/{Dimension}")]
public class MyLibraryBrowseGroups : BrowseGroups
{
}

[Route("/doc-library/browse/{Dimension}")]
public class DocLibraryBrowseGroups : BrowseGroups
{
}

[Route("/my-library/browse/{Dimension}/{Value}")]
public class MyLibraryBrowseBooks : BrowseBooks
{
}

[Route("/doc-library/browse/{Dimension}/{Value}")]
public class DocLibraryBrowseBooks : BrowseBooks
{
}
