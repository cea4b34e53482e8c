using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace DotaInspector {
internal sealed class Microphone {
    // The Windows endpoint id, which VoiceAudio.WaveIndex matches against waveIn's device ids.
    public string id { get; set; }
    public string name { get; set; }
    public bool isDefault { get; set; }
    public override string ToString() { return name; }
}

internal static class Microphones {
    /// <summary>
    /// Lists the active Windows recording endpoints. Throws where Windows audio is unavailable.
    /// </summary>
    internal static Microphone[] Read() {
        var found = new List<Microphone>();
        using (MMDeviceEnumerator endpoints = new MMDeviceEnumerator()) {
            // Without any recording device Windows has no default, which is not an error here.
            string defaultId = null;
            if (endpoints.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
                using (MMDevice device = endpoints.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)) defaultId = device.ID;
            foreach (MMDevice device in endpoints.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                using (device) found.Add(new Microphone { id = device.ID, name = device.FriendlyName, isDefault = device.ID == defaultId });
        }
        return found.ToArray();
    }
}
}
