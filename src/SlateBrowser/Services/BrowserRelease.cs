/*
 * Immutable record of four release values, compared by value.
 */
namespace SlateBrowser.Services;

public sealed record BrowserRelease(string Version, string Url, string Sha256, long Size);
