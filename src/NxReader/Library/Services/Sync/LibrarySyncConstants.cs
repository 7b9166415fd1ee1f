namespace NxReader.Library.Services.Sync;

/// <summary>
/// Table and namespace names are persisted. Changing one separates the module from data already
/// written.
/// </summary>
public static class LibrarySyncConstants
{
    /// <summary>
    /// An alias of Namespace, so both always hold the same value.
    /// </summary>
    public const string DefaultNamespace = Namespace;

    /// <summary>
    /// The v1 module namespace. Every table, type, handler category, command
    /// type, and capability owned by NxReader.Library is scoped to one instance
    /// of this namespace in one profile database.
    /// </summary>
    public const string Namespace = "nxreader_library";

    /// <summary>
    /// Names of the module's own tables, all scoped to Namespace.
    /// </summary>
    public static class Tables
    {
        public const string ContentItems = "content_items";
        public const string ContentSignatures = "content_signatures";
        public const string LibraryEntries = "library_entries";
        public const string ReadingProgress = "reading_progress";
        public const string ReadingBookmarks = "reading_bookmarks";
        public const string Favorites = "favorites";
        public const string Collections = "collections";
        public const string CollectionItems = "collection_items";
        public const string ContentBindings = "content_bindings";
        public const string LibrarySources = "library_sources";
    }
}
