namespace CyveRel.Services.Ebook;

/// <summary>
/// Stored as a number in the library index: keep the order.
/// </summary>
public enum BookCollectionKind
{
    User,
    Smart
}
