/*
 * Defines which external images are allowed: none, HTTPS only, or both HTTP and HTTPS; Disabled is
 * the zero default.
 */
namespace CyveRel.Services.WebReader;

public enum WebReaderExternalImagePolicy
{
    Disabled = 0,
    HttpsOnly = 1,
    AllowHttpAndHttps = 2
}
