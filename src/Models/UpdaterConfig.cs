/*
 * Updater settings: chosen channel, optional extra startup parameters and install time, plus
 * further channel options.
 */
using System;
using System.Collections.Generic;

namespace BrameRen.Models;

public sealed record UpdaterConfig(
    GameChannel GameChannel,
    string? AdditionalStartupParameters,
    DateTime? InstallTimestamp,
    List<GameChannel> AdditionalGameChannelOptions);
