/*
 * Declares a registry that finds a format adapter by file path or by format, and reports which
 * file extensions it supports.
 */
using System.Collections.Generic;

namespace CyveRel.Services.Ebook.FormatAdapters;

public interface IDocumentFormatRegistry
{
    IDocumentFormatAdapter? GetAdapter(string filePath);
    IDocumentFormatAdapter? GetAdapter(DocumentFormat format);
    IReadOnlySet<string> SupportedExtensions { get; }
    IReadOnlyList<IDocumentFormatAdapter> Adapters { get; }
    bool IsSupported(string filePath);
}
