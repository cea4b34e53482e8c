/*
 * Captures 16 kHz mono 16-bit microphone audio through NAudio and decides when it may be sent,
 * using push-to-talk, open-mic and self-mute state plus a variance check on each buffer. Incoming
 * frames play through one output device per sender. Capture devices live in a static table keyed
 * by device instance id, so several VoiceAudio instances can share one recording; each Start is
 * undone by StopInput, and the last listener to leave disposes the device. A per-account
 * 64-character hex key is kept in the current user's registry under DPAPI protection. A schema
 * read from an embedded tab-separated resource drives a protobuf decoder that builds nested
 * dictionaries, using Cursor for bounds-checked reads and Data for rows, JSON and errors.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Media;

namespace DotaInspector {
    static class AppInfo {
        internal const string Name = "unMuteDota";
        internal const string Release = "0.13.1";
        internal const string VoiceOrigin = "https://api.voice-service.example/voice/";
        internal const string VersionHeader = "X-UnMuteDota-Version";
        internal const string DownloadUrl = "https://downloads.voice-service.example/downloads/app.exe";
    }

    /// <summary>
    /// Start attaches a callback to one input device, Play queues a sender's frame for playback,
    /// and KeepSpeakers drops the output of every sender not in the given set.
    /// </summary>
    interface IVoiceAudio : IDisposable {
        void Start(string inputId, Action<byte[], int> captured);
        void StopInput();
        void Play(string sender, byte[] frame);
        void KeepSpeakers(IEnumerable<string> allowed);
    }

    sealed class VoiceAudio : IVoiceAudio {
        /// <summary>
        /// At 16000 samples/s and 2 bytes per sample, 20 ms is 320 samples or 640 bytes, the slice
        /// that Play takes from each frame.
        /// </summary>
        static readonly NAudio.Wave.WaveFormat Format = new NAudio.Wave.WaveFormat(16000, 16, 1);
        /// <summary>
        /// Static, so every instance shares one WaveInEvent per input id; it also serves as the
        /// lock for Start and StopInput. The case-insensitive comparer matches how WaveIndex
        /// compares ids.
        /// </summary>
        static readonly Dictionary<string, CaptureInput> inputs = new Dictionary<string, CaptureInput>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-instance outputs keyed by sender; Play and KeepSpeakers touch this without a lock,
        /// unlike inputs.
        /// </summary>
        readonly Dictionary<string, Output> speakers = new Dictionary<string, Output>();
        /// <summary>
        /// Non-null while this instance is registered on that input; captureCallback holds the
        /// delegate StopInput must remove.
        /// </summary>
        string captureId;
        Action<byte[], int> captureCallback;

        sealed class Output : IDisposable {
            /// <summary>
            /// 220 ms at 32000 bytes/s holds 7040 bytes; when it is full, new samples are dropped
            /// instead of the queue growing.
            /// </summary>
            public readonly NAudio.Wave.BufferedWaveProvider Buffer =
                new NAudio.Wave.BufferedWaveProvider(Format) {
                    BufferDuration = TimeSpan.FromMilliseconds(220),
                    DiscardOnBufferOverflow = true
                };
            readonly NAudio.Wave.WaveOutEvent device = new NAudio.Wave.WaveOutEvent {
                DesiredLatency = 70
            };

            /// <summary>
            /// If Init or Play throws, the device is disposed before rethrowing, so a failed
            /// constructor does not leave a device open.
            /// </summary>
            public Output() {
                try {
                    device.Init(Buffer);
                    device.Play();
                }
                catch {
                    device.Dispose();
                    throw;
                }
            }

            public void Dispose() { device.Dispose(); }
        }

        sealed class CaptureInput {
            internal readonly NAudio.Wave.WaveInEvent device;
            /// <summary>
            /// Multicast delegate combining the callbacks of all instances sharing this device;
            /// volatile so the capture thread sees the latest value.
            /// </summary>
            internal volatile Action<byte[], int> listeners;

            internal CaptureInput(string id) {
                device = new NAudio.Wave.WaveInEvent {
                    DeviceNumber = WaveIndex(id),
                    WaveFormat = Format,
                    BufferMilliseconds = 20,
                    NumberOfBuffers = 3
                };
                device.DataAvailable += delegate(object sender, NAudio.Wave.WaveInEventArgs e) {
                    // Copied to a local first, so a StopInput that sets the field to null between
                    // the check and the call cannot cause a null invocation.
                    Action<byte[], int> listeners = this.listeners;
                    if (listeners != null) listeners(e.Buffer, e.BytesRecorded);
                };
            }
        }

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int key);

        internal static bool TalkKeyDown {
            // The high bit 0x8000 of GetAsyncKeyState is set while the key is physically down; the
            // talk key is fixed to G.
            get { return (GetAsyncKeyState((int)Keys.G) & 0x8000) != 0; }
        }

        /// <summary>
        /// Self-mute overrides everything and open mic ignores the key. Otherwise G must be held
        /// and either general is true or DotaWindow.Foreground returns non-zero: key down, general
        /// false, Foreground zero gives false.
        /// </summary>
        public static bool Gate(bool openMic, bool selfMuted, bool general) {
            return !selfMuted && (openMic || TalkKeyDown && (general || DotaWindow.Foreground() != IntPtr.Zero));
        }

        /// <summary>
        /// n·Σv² − (Σv)² equals n² times the sample variance, so the test is variance ≥ 67600, a
        /// standard deviation of 260; a constant DC offset does not count. For 320 samples
        /// alternating +300/−300 the sum is 0 and variance 90000, so it returns true. An odd
        /// trailing byte is ignored, and a count below 2 returns false.
        /// </summary>
        internal static bool HasSignal(byte[] bytes, int count) {
            long sum = 0, square = 0;
            int n = count / 2;
            for (int i = 0; i < n; i++) {
                // Little-endian 16-bit PCM: low byte first, then the cast to short restores the
                // sign.
                int v = (short)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
                sum += v; square += (long)v * v;
            }
            return n > 0 && (square * n - sum * sum) >= 67600L * n * n;
        }

        [DllImport("winmm.dll", EntryPoint = "waveInMessage")]
        static extern uint QuerySize(IntPtr device, uint message, out uint bytes, IntPtr unused);
        [DllImport("winmm.dll", EntryPoint = "waveInMessage", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern uint QueryId(IntPtr device, uint message, StringBuilder buffer, UIntPtr bytes);
        /// <summary>
        /// waveInMessage query codes: 2066 returns the byte size of a device's instance id, 2065
        /// fills it as a UTF-16 string, hence the capacity of bytes / 2.
        /// </summary>
        const uint DrvQueryFunctionInstanceId = 2065, DrvQueryFunctionInstanceIdSize = 2066;

        /// <summary>
        /// Maps a device instance id string to the waveIn index NAudio needs, querying each device
        /// in turn with its index passed in place of a handle; throws when no device's id matches.
        /// </summary>
        internal static int WaveIndex(string inputId) {
            for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount; i++) {
                IntPtr device = new IntPtr(i);
                uint bytes;
                if (QuerySize(device, DrvQueryFunctionInstanceIdSize, out bytes, IntPtr.Zero) == 0 &&
                    bytes >= 2 && bytes <= 65536) {
                    StringBuilder value = new StringBuilder((int)bytes / 2);
                    if (QueryId(device, DrvQueryFunctionInstanceId, value, new UIntPtr(bytes)) == 0 &&
                        string.Equals(value.ToString(), inputId, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            throw new InvalidOperationException("The selected microphone is unavailable.");
        }

        /// <summary>
        /// Joins an existing recording on the same id or starts a new one; the new device enters
        /// the table only after StartRecording succeeds.
        /// </summary>
        public void Start(string inputId, Action<byte[], int> captured) {
            lock (inputs) {
                // A second Start without StopInput returns silently, ignoring the new id and
                // callback.
                if (captureId != null) return;
                CaptureInput input;
                if (inputs.TryGetValue(inputId, out input)) input.listeners += captured;
                else {
                    input = new CaptureInput(inputId);
                    input.listeners = captured;
                    try { input.device.StartRecording(); }
                    catch {
                        input.device.Dispose();
                        throw;
                    }
                    inputs.Add(inputId, input);
                }
                captureId = inputId;
                captureCallback = captured;
            }
        }

        /// <summary>
        /// Removes only this instance's callback; once the multicast delegate becomes null no
        /// instance is left, so the device is removed from the table and disposed.
        /// </summary>
        public void StopInput() {
            lock (inputs) {
                if (captureId == null) return;
                CaptureInput input = inputs[captureId];
                input.listeners -= captureCallback;
                if (input.listeners == null) {
                    inputs.Remove(captureId);
                    input.device.Dispose();
                }
                captureCallback = null;
                captureId = null;
            }
        }

        /// <summary>
        /// Creates an output for a new sender on first use. Bytes 21 to 660 of the frame are
        /// played, so a frame must hold at least 661 bytes.
        /// </summary>
        public void Play(string sender, byte[] frame) {
            Output output;
            if (!speakers.TryGetValue(sender, out output)) speakers.Add(sender, output = new Output());
            output.Buffer.AddSamples(frame, 21, 640);
        }

        public void KeepSpeakers(IEnumerable<string> allowed) {
            HashSet<string> ids = new HashSet<string>(allowed);
            // ToArray takes a snapshot, because removing from the dictionary while enumerating its
            // Keys would throw InvalidOperationException.
            foreach (string id in speakers.Keys.Where(delegate(string value) { return !ids.Contains(value); }).ToArray()) {
                speakers[id].Dispose();
                speakers.Remove(id);
            }
        }

        /// <summary>
        /// An empty allowed set disposes every output, after this instance has left its capture
        /// device.
        /// </summary>
        public void Dispose() { StopInput(); KeepSpeakers(new string[0]); }

    }

    static class VoiceDevice {
        internal const string Settings = @"HKEY_CURRENT_USER\Software\UnMuteDota\TrackerVoice";
        /// <summary>
        /// Serializes read-then-write, so two threads asking for the same account cannot each
        /// generate and store a different key.
        /// </summary>
        static readonly object gate = new object();

        /// <summary>
        /// Returns null when the value is missing, is not binary, cannot be decrypted for this
        /// user, or is not exactly 64 lowercase hex characters.
        /// </summary>
        static string ReadKey(string settings, string name) {
            byte[] protectedKey = Registry.GetValue(settings, name, null) as byte[];
            if (protectedKey == null) return null;
            try {
                string value = Encoding.ASCII.GetString(ProtectedData.Unprotect(
                    protectedKey, null, DataProtectionScope.CurrentUser));
                return Regex.IsMatch(value, @"\A[0-9a-f]{64}\z") ? value : null;
            }
            catch (CryptographicException) { return null; }
        }

        /// <summary>
        /// Uses the Device- value when it exists; otherwise it takes the Steam- value, or else 32
        /// random bytes, and saves the result under the Device- name. Random bytes AB 01 … become
        /// "AB-01-…" and then "ab01…", 64 characters in all.
        /// </summary>
        internal static string KeyFor(string account, string settings = Settings) {
            lock (gate) {
                string name = "Device-" + account;
                string key = ReadKey(settings, name);
                if (key != null) return key;
                key = ReadKey(settings, "Steam-" + account);
                if (key == null) {
                    byte[] random = new byte[32];
                    using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                    key = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                }
                byte[] protectedKey = ProtectedData.Protect(
                    Encoding.ASCII.GetBytes(key), null, DataProtectionScope.CurrentUser);
                Registry.SetValue(settings, name, protectedKey, RegistryValueKind.Binary);
                return key;
            }
        }
    }

    static class Schema {
        public static readonly Dictionary<int, Msg> Messages = new Dictionary<int, Msg>();
        static readonly Dictionary<string, Dictionary<int, Field>> fields = new Dictionary<string, Dictionary<int, Field>>();
        static readonly Dictionary<string, Dictionary<int, string>> enums = new Dictionary<string, Dictionary<int, string>>();

        static Schema() {
            using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("fields.tsv"))) {
                string line;
                while ((line = r.ReadLine()) != null) {
                    string[] f = line.Split('\t');
                    if (f[0] == "I") Messages[int.Parse(f[1])] = new Msg { Label = f[2], Type = f[3] };
                    if (f[0] == "F") {
                        if (!fields.ContainsKey(f[1])) fields[f[1]] = new Dictionary<int, Field>();
                        fields[f[1]][int.Parse(f[2])] = new Field { Name = f[3], Type = int.Parse(f[4]), Many = f[5] == "1", Ref = f[6] };
                    }
                    if (f[0] == "E") {
                        if (!enums.ContainsKey(f[1])) enums[f[1]] = new Dictionary<int, string>();
                        enums[f[1]][int.Parse(f[2])] = f[3];
                    }
                }
            }
        }

        /// <summary>
        /// Type codes follow protobuf's field type numbering (1 double, 2 float, 6 fixed64, 7
        /// fixed32, 9 string, 11 message, 12 bytes, 15 sfixed32, 16 sfixed64). Wire type 1 is
        /// 64-bit, 5 is 32-bit, 2 is length-delimited, and every other code is read as a varint
        /// (0).
        /// </summary>
        static int Wire(int t) {
            switch (t) {
                case 1: case 6: case 16: return 1;
                case 2: case 7: case 15: return 5;
                case 9: case 11: case 12: return 2;
                default: return 0;
            }
        }

        static object Number(double n) {
            // NaN and infinities become strings such as "NaN", so the result stays representable
            // as JSON numbers.
            return Double.IsNaN(n) || Double.IsInfinity(n) ? (object)n.ToString(CultureInfo.InvariantCulture) : n;
        }

        /// <summary>
        /// Reads one value at the cursor by wire type and advances the caller's cursor through the
        /// ref. 64-bit integers come back as decimal strings, so no digits are lost.
        /// </summary>
        static object Value(Field f, ref Cursor c, int depth, ref int budget) {
            int wire = Wire(f.Type);
            if (wire == 1) {
                Cursor x = c.Take(8);
                if (f.Type == 1) return Number(BitConverter.ToDouble(x.B, x.P));
                return f.Type == 16
                    ? BitConverter.ToInt64(x.B, x.P).ToString(CultureInfo.InvariantCulture)
                    : Data.Exact(BitConverter.ToUInt64(x.B, x.P));
            }
            if (wire == 5) {
                Cursor x = c.Take(4);
                if (f.Type == 2) return Number(BitConverter.ToSingle(x.B, x.P));
                return f.Type == 15
                    ? (object)BitConverter.ToInt32(x.B, x.P)
                    : BitConverter.ToUInt32(x.B, x.P);
            }
            if (wire == 2) {
                Cursor x = c.Blob();
                // A nested message is decoded recursively one level deeper and draws on the same
                // field budget.
                if (f.Type == 11) return Read(f.Ref, x, depth + 1, ref budget);
                return f.Type == 9 ? Encoding.UTF8.GetString(x.B, x.P, x.Left) : x.Base64();
            }
            ulong v = c.Var();
            switch (f.Type) {
                case 3: return ((long)v).ToString(CultureInfo.InvariantCulture);
                case 4: return Data.Exact(v);
                case 5: return (int)v;
                case 8: return v != 0;
                case 13: return (uint)v;
                case 14:
                    // Truncating to int turns a negative enum, sent as a 10-byte varint, back into
                    // the correct negative number; unknown numbers are returned as the int.
                    int e = (int)v;
                    Dictionary<int, string> vals;
                    string name;
                    return enums.TryGetValue(f.Ref, out vals) && vals.TryGetValue(e, out name) ? name : (object)e;
                // ZigZag decoding: 3 gives 1 ^ −1 = −2 and 4 gives 2 ^ 0 = 2.
                case 17: return (int)((uint)v >> 1) ^ -((int)v & 1);
                case 18: return ((long)(v >> 1) ^ -((long)v & 1)).ToString(CultureInfo.InvariantCulture);
                default: throw Data.Bad("Unsupported field type.");
            }
        }

        public static Dictionary<string, object> Read(string name, Cursor c) {
            // One budget of 250000 counts every field and packed element across the whole message
            // tree.
            int budget = 250000;
            return Read(name, c, 0, ref budget);
        }

        /// <summary>
        /// An unknown message name, an unknown field number or a wire type that does not fit the
        /// field stores the raw tag and payload bytes as base64 under _unknown_wire_base64. A
        /// repeated singular field keeps its last value; repeated fields collect into a List.
        /// </summary>
        static Dictionary<string, object> Read(string name, Cursor c, int depth, ref int budget) {
            if (depth > 32) throw Data.Bad("Message nesting exceeds limit.");
            Dictionary<string, object> o = new Dictionary<string, object>();
            Dictionary<int, Field> known; fields.TryGetValue(name, out known);
            while (c.Left > 0) {
                if (--budget < 0) throw Data.Bad("Message has too many fields.");
                // start marks the tag's first byte, so the unknown-field bytes include the tag.
                int start = c.P, t = c.Tag(), wire = t & 7, no = (int)((uint)t >> 3);
                Field f;
                if (known == null || !known.TryGetValue(no, out f) || (Wire(f.Type) != wire && !(f.Many && wire == 2))) {
                    c.Skip(wire); Append(o, "_unknown_wire_base64", Convert.ToBase64String(c.B, start, c.P - start));
                }
                else if (wire == 2 && Wire(f.Type) != 2) {
                    Cursor packed = c.Blob();
                    while (packed.Left > 0) {
                        if (--budget < 0) throw Data.Bad("Packed field exceeds limit.");
                        Append(o, f.Name, Value(f, ref packed, depth, ref budget));
                    }
                }
                else {
                    object v = Value(f, ref c, depth, ref budget);
                    if (f.Many) Append(o, f.Name, v); else o[f.Name] = v;
                }
            }
            return o;
        }

        static void Append(Dictionary<string, object> o, string key, object value) {
            object existing;
            if (!o.TryGetValue(key, out existing)) o[key] = existing = new List<object>();
            ((List<object>)existing).Add(value);
        }
    }

    /// <summary>
    /// Window [P, End) over a shared array. Being a struct, a copy keeps its own position, which is
    /// why Value takes it by ref.
    /// </summary>
    struct Cursor {
        public byte[] B;
        public int P, End;

        public Cursor(byte[] b) : this(b, 0, b.Length) { }
        public Cursor(byte[] b, int p, int len) { B = b; P = p; End = p + len; }
        public int Left { get { return End - P; } }

        /// <summary>
        /// Returns a sub-cursor over the next n bytes and moves this cursor past them.
        /// </summary>
        public Cursor Take(int n) {
            if (n < 0 || n > Left) throw Data.Bad("Field extends beyond the message.");
            Cursor x = new Cursor(B, P, n); P += n; return x;
        }

        public int Byte() {
            if (P >= End) throw Data.Bad("Truncated field.");
            return B[P++];
        }

        /// <summary>
        /// Little-endian base-128: bytes AC 02 give 0x2C | 2 &lt;&lt; 7 = 300. The tenth byte
        /// (shift 63) may only be 0 or 1, so the value fits 64 bits; anything longer or larger
        /// throws.
        /// </summary>
        public ulong Var() {
            ulong v = 0;
            for (int shift = 0; shift <= 63; shift += 7) {
                int b = Byte();
                if (shift == 63 && b > 1) break;
                v |= (ulong)(b & 127) << shift;
                if (b < 128) return v;
            }
            throw Data.Bad("Invalid protobuf varint.");
        }

        public Cursor Blob() {
            ulong n = Var();
            // Compared as ulong before the int cast, so a huge length cannot wrap to a negative
            // count.
            if (n > (uint)Left) throw Data.Bad("Invalid field length.");
            return Take((int)n);
        }

        public int Tag() {
            ulong t = Var();
            // A tag below 8 has field number 0, which is invalid; tags above uint range could not
            // fit the int result.
            if (t < 8UL || t > uint.MaxValue) throw Data.Bad("Invalid field tag.");
            return (int)t;
        }

        public void Skip(int w) {
            switch (w) {
                case 0: Var(); break;
                case 1: Take(8); break;
                case 2: Blob(); break;
                case 5: Take(4); break;
                default: throw Data.Bad("Unsupported protobuf wire type.");
            }
        }

        /// <summary>
        /// Scans for the first length-delimited entry of the given field number (field 2 means tag
        /// 18) and returns its contents, skipping other entries; if none is found it returns an
        /// empty cursor at the end.
        /// </summary>
        public Cursor Child(int field) {
            while (Left > 0) {
                int t = Tag();
                if (t == field * 8 + 2) return Blob();
                Skip(t & 7);
            }
            return Take(0);
        }

        public string Base64() { return Convert.ToBase64String(B, P, Left); }
    }

    static class Data {
        [ThreadStatic]
        static JavaScriptSerializer serializer;
        /// <summary>
        /// Takes keys and values alternately; an odd count throws IndexOutOfRangeException and a
        /// repeated key throws ArgumentException.
        /// </summary>
        public static Dictionary<string, object> Row(params object[] pairs) {
            Dictionary<string, object> r = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) r.Add((string)pairs[i], pairs[i + 1]);
            return r;
        }
        public static string Json(object value) {
            if (serializer == null) serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            return serializer.Serialize(value);
        }
        public static InvalidDataException Bad(string s) { return new InvalidDataException(s); }
        public static string Exact(ulong n) { return n.ToString(CultureInfo.InvariantCulture); }
    }

    class Msg { public string Label, Type; }
    /// <summary>
    /// Type is the numeric code that Wire and Value switch on; Ref names the message type for code
    /// 11 or the enum for code 14; Many marks a repeated field.
    /// </summary>
    class Field { public string Name, Ref; public int Type; public bool Many; }
}
