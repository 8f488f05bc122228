using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml.Linq;

namespace Daybreak.Core;

/// <summary>One event record as <see cref="EventLogs"/> read it.</summary>
public sealed class Ev
{
    public long Ts;
    public string Provider = "";
    public int Id;
    public Guid? Activity;
    public Dictionary<string, string> Data = new();
    /// <summary>The unnamed Data values, in order.</summary>
    public List<string> List = new();
    public byte[]? Binary;

    /// <summary>An empty value counts as missing, so callers can chain fallbacks with ??.</summary>
    public string? S(string name) => Data.TryGetValue(name, out var v) && v != "" ? v : null;

    public long? L(string name) => long.TryParse(S(name), out var n) ? n : null;

    /// <summary>A time field, such as StartTime or WakeTime, in Unix milliseconds.</summary>
    public long? Time(string name) => S(name) is { } t ? EventLogs.ParseTime(t) : null;
}

/// <summary>
/// Reads the records Windows kept in an event log, as namespace-free <see cref="Ev"/> values in order.
/// </summary>
public static class EventLogs
{
    public const string DiagPerf = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// <summary>
    /// Records come back in this namespace, so every element lookup in Parse must be qualified with
    /// it or it finds nothing.
    /// </summary>
    static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>When the event log recorded the event, or null if the record gave no usable time.</summary>
    public static long? ParseTime(string text)
    {
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when))
            return null;
        // Years up to 1970 are treated as no time at all, so a zeroed or epoch timestamp yields
        // null and the record is dropped.
        return when.Year > 1970 ? when.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>
    /// Builds an XPath filter matching one provider and any of the ids. The provider text goes in
    /// unescaped, so a name containing a quote would break the query.
    /// </summary>
    public static string Q(string provider, params int[] ids)
        => $"*[System[Provider[@Name='{provider}'] and ({string.Join(" or ", ids.Select(i => "EventID=" + i))})]]";

    public static List<Ev> Read(string log, string xpath)
    {
        var list = new List<Ev>();
        using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath));
        while (true)
        {
            var rec = reader.ReadEvent();
            if (rec is null) break;
            try
            {
                // Disposing each record as soon as it is parsed keeps native handles from piling
                // up over a long log.
                using (rec) { var ev = Parse(rec.ToXml()); if (ev is not null) list.Add(ev); }
            }
            catch (UnauthorizedAccessException) { throw; }
            catch { /* one record that will not decode must not throw away its neighbours */ }
        }
        // The reader returns records in log order, which need not be time order, so callers get
        // them sorted by timestamp.
        list.Sort((a, b) => a.Ts.CompareTo(b.Ts));
        return list;
    }

    static Ev? Parse(string xml)
    {
        var root = XElement.Parse(xml);
        var sys = root.Element(Ns + "System");
        // A record without a parseable creation time cannot be placed on the timeline, so it is
        // skipped rather than given a default.
        if (sys is null || ParseTime(sys.Element(Ns + "TimeCreated")?.Attribute("SystemTime")?.Value ?? "") is not { } ts)
            return null;
        var ev = new Ev
        {
            Ts       = ts,
            Provider = sys.Element(Ns + "Provider")?.Attribute("Name")?.Value ?? "",
            Id       = int.TryParse(sys.Element(Ns + "EventID")?.Value, out var id) ? id : 0,
            Activity = Guid.TryParse(sys.Element(Ns + "Correlation")?.Attribute("ActivityID")?.Value, out var a) ? a : null,
        };
        if (root.Element(Ns + "EventData") is { } data)
        {
            foreach (var d in data.Elements(Ns + "Data"))
            {
                var name = d.Attribute("Name")?.Value;
                // Named Data elements go into the dictionary; unnamed ones keep their position in
                // List, and a repeated name keeps only its last value.
                if (name is not null) ev.Data[name] = d.Value;
                else ev.List.Add(d.Value);
            }
            // A malformed hex payload is ignored and leaves Binary unset, keeping the rest of the
            // record.
            if (data.Element(Ns + "Binary")?.Value is { Length: > 0 } hex)
                try { ev.Binary = Convert.FromHexString(hex); } catch { }
        }
        // UserData events have no fixed schema, so only leaf elements are kept, by local name, and
        // a later leaf overwrites an earlier one of the same name.
        if (root.Element(Ns + "UserData") is { } user)
            foreach (var leaf in user.Descendants().Where(x => !x.HasElements))
                ev.Data[leaf.Name.LocalName] = leaf.Value;
        return ev;
    }
}
