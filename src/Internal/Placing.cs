using System.Collections.Generic;

namespace VelvoTo.Internal;

/// <summary>One placed thing as it's saved: its id, where it is, and what it remembers.</summary>
internal sealed class PlacedRecord
{
    /// <summary>
    /// Public get/set properties, so System.Text.Json can write and read every field.
    /// </summary>
    public string Uid { get; set; }
    public string Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public float Roll { get; set; }
    /// <summary>
    /// Data starts empty, so a newly made record holds an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
}

/// <summary>Everything placed in one save.</summary>
internal sealed class PlacedSave
{
    /// <summary>
    /// Items starts empty, so a new save holds an empty list rather than null.
    /// </summary>
    public List<PlacedRecord> Items { get; set; } = new List<PlacedRecord>();
}
