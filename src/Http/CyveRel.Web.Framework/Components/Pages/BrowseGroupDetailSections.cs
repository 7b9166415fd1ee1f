using Microsoft.AspNetCore.Components;

namespace CyveRel.Web.Framework.Components.Pages;

// A group's detail page in My Library and the document library: each a type of its own, as
// EbookLibrary is, so moving between sections builds a fresh page.

[Route("/my-library/browse/{Dimension}/{Value}/detail")]
public class MyLibraryBrowseGroupDetail : BrowseGroupDetail
{
}

[Route("/doc-library/browse/{Dimension}/{Value}/detail")]
public class DocLibraryBrowseGroupDetail : BrowseGroupDetail
{
}
