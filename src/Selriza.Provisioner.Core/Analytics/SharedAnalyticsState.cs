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

    /// <summary>Reads the setup from the document's tenantCode, trackingLevel, headsetId and eventId.</summary>
    public static SharedAnalyticsState FromDocument(JsonObject document)
    {
        string Read(string name) => document[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
        return new SharedAnalyticsState(
            document,
            new SharedAnalyticsSetup(Read("tenantCode"), Read("trackingLevel"), Read("headsetId"), Read("eventId")));
    }

    /// <summary>A copy of the document with the setup written in, keeping the rest of its content.</summary>
    public JsonObject ToDocument()
    {
        var document = (JsonObject)Document.DeepClone();
        document["tenantCode"] = Setup.TenantCode;
        document["trackingLevel"] = Setup.TrackingLevel;
        document["headsetId"] = Setup.HeadsetId;
        document["eventId"] = Setup.EventId;
        return document;
    }
}

public sealed record SharedAnalyticsSetup(
    string TenantCode,
    string TrackingLevel,
    string HeadsetId,
    string EventId);
