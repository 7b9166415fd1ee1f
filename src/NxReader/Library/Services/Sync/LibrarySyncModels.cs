/*
 * Defines string constants for the library sync model: the content kinds ebook, document and web
 * article, and the types a content signature can have. Signature types range from exact and
 * similarity hashes to metadata, URLs and provider file references.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using NextUI.Core.Identity;
using NextUI.Identity.ServerProfile;
using NextUI.Sync;
using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

public static class LibraryContentKinds
{
    public const string Ebook = "ebook";
    public const string Document = "document";
    public const string WebArticle = "web_article";
}

public static class LibraryContentSignatureTypes
{
    /// <summary>
    /// Some signature types combine several fields, such as an identifier with title and author, or
    /// a URL with title and site.
    /// </summary>
    public const string ExactHash = "exact_hash";
    public const string SimHash = "simhash";
    public const string EpubIdentifier = "epub_identifier";
    public const string IdentifierTitleAuthor = "identifier_title_author";
    public const string MetadataTriplet = "metadata_triplet";
    public const string CanonicalUrl = "canonical_url";
    public const string NormalizedTextHash = "normalized_text_hash";
    public const string UrlTitleSite = "url_title_site";
    public const string ProviderFileId = "provider_file_id";
    public const string ProviderRelativePath = "provider_relative_path";
}
