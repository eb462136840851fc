/*
 * Record wrapping a mutable list of NewsItem entries as one manifest.
 */
using System.Collections.Generic;

namespace BrameRen.Models;

public sealed record NewsManifest(List<NewsItem> Items);
