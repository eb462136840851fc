using System.Text.Json.Serialization;

namespace BrameRen.Models;

/// <summary>
/// Describes a file of an update: its path, hash, sizes in bytes and download URL.
/// </summary>
public sealed record FileUpdateInfoV2(string Path, string Hash, long UncompressedSize, long? CompressedSize, [property: JsonIgnore] Uri Url);
