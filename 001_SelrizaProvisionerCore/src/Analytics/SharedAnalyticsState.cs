/*
 * Pairs a mutable JSON analytics document with the setup values that go with it, and fixes the
 * device path of that file.
 */
using System.Text.Json.Nodes;

namespace Selriza.Provisioner.Core.Analytics;

public sealed record SharedAnalyticsState(
    JsonObject Document,
    SharedAnalyticsSetup Setup)
{
    /// <summary>
    /// Being const, this absolute device path is compiled into every caller.
    /// </summary>
    public const string DocumentsPath =
        "/storage/emulated/0/Documents/EvlaDex/xapi_state.json";
}

public sealed record SharedAnalyticsSetup(
    string TenantCode,
    string TrackingLevel,
    string HeadsetId,
    string EventId);
