namespace DotaInspector {
// The voice server's room message: which room this client is in, under which epoch, and who else
// is there. Filled by JavaScriptSerializer.ConvertToType, so the names match the JSON keys.
internal sealed class VoiceRoom {
    public string type { get; set; }
    public string room { get; set; }
    public string selfId { get; set; }
    // Frames carry the epoch as an Int32, so audio from a superseded room can be told apart.
    public int epoch { get; set; }
    // Unix milliseconds when a post-match room closes; 0 for rooms that do not expire.
    public long endsAt { get; set; }
    public VoiceMember[] members { get; set; }
}

internal sealed class VoiceMember {
    public string id { get; set; }
    public string name { get; set; }
    public string team { get; set; }
}

// Occupancy of the whole voice server and of General.
internal sealed class VoiceCounts {
    public int online { get; set; }
    public int general { get; set; }
}
}
