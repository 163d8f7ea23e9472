/*
 * Carries one release's version, download link, SHA-256 checksum and notes; Manifest is excluded
 * from JSON serialization.
 */
namespace SimpleSignman;

/// <summary>Release update entry.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore] public string Manifest { get; set; } = "";
}
