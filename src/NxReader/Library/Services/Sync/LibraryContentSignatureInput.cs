namespace NxReader.Library.Services.Sync;

/// <summary>
/// One content signal contributed to the library-wide signature.
/// <see cref="IsStrong"/> marks high-confidence content signals as opposed
/// to weaker structural ones.
/// </summary>
public sealed record LibraryContentSignatureInput(string Type, string Value, int Weight, bool IsStrong);
