/*
 * Immutable record grouping a channel's modification time, startup parameters, base path and file
 * list.
 */
using System;
using System.Collections.Generic;

namespace BrameRen.Models;

public sealed record ChannelManifestV2(
    DateTime LastModified,
    string StartupParameters,
    string BasePath,
    IReadOnlyList<FileUpdateInfoV2> Files);
