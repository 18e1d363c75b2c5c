// Stand-in for CoreAudioApi.dll: the machine's audio endpoint, with an audio-jack card reader plugged
// into its headset jack. What the host plays into the jack powers the reader (at full volume only) and
// is answered with an acknowledgement; after that, recording gives the swipe of the card named in
// UniMagReader.ini beside this assembly. The reader sends 8-bit stereo samples at its own baud: a
// preamble, a sync word and 10-bit symbols (start 0, four Manchester pairs lowest bit first, stop 1),
// the format UniMagSDK_Desktop's WaveFrames.parseWaveData decodes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CoreAudioApi
{
    public class MMDevice
    {
        private const byte Low = 0x20, High = 0xE0, Silence = 0x80;
        private const string Preamble = "0011001101", Sync = "01001011010100101101";

        private static readonly MMDevice _headsetJack = new MMDevice();
        private readonly object _lock = new object();
        private readonly Queue<string> _toSend = new Queue<string>();
        private bool _powered, _swiped;
        private float? _volume;

        /// <summary>The headset jack (speaker out, microphone in).</summary>
        public static MMDevice HeadsetJack { get { return _headsetJack; } }

        public bool IsPlugged { get { return Setting("Attached", "0") == "1"; } }

        public float MasterVolumeLevelScalar
        {
            get { return _volume ?? float.Parse(Setting("Volume", "0.5"), System.Globalization.CultureInfo.InvariantCulture); }
            set { _volume = Math.Max(0f, Math.Min(1f, value)); }
        }

        /// <summary>
        /// Plays 8-bit stereo samples into the jack. A tone at full volume powers the reader, which
        /// answers with an acknowledgement (0x06) and then waits for a swipe.
        /// </summary>
        public void Play(byte[] samples)
        {
            lock (_lock)
            {
                if (!IsPlugged || MasterVolumeLevelScalar < 1f || samples == null || samples.All(s => s == Silence)) return;
                _powered = true;
                _swiped = false;
                _toSend.Clear();
                _toSend.Enqueue("\x06");
            }
        }

        /// <summary>
        /// Records what the reader sent since the last call, as 8-bit stereo samples at sampleRate:
        /// its pending answer, else the swipe of the card in the settings (once per power-up), else
        /// 20 ms of silence.
        /// </summary>
        public byte[] Record(int sampleRate)
        {
            lock (_lock)
            {
                string track = Setting("Track", null);
                if (_toSend.Count == 0 && _powered && !_swiped && track != null && IsPlugged)
                {
                    _swiped = true;
                    _toSend.Enqueue(track);
                }
                if (_toSend.Count == 0) return Enumerable.Repeat(Silence, sampleRate / 50 * 2).ToArray();
                return Modulate(_toSend.Dequeue(), sampleRate, int.Parse(Setting("Baud", "9600")));
            }
        }

        private static byte[] Modulate(string data, int sampleRate, int baud)
        {
            var bits = new StringBuilder(new string('1', 10));
            for (int i = 0; i < 16; i++) bits.Append(Preamble);
            bits.Append(Sync);
            foreach (byte b in Encoding.ASCII.GetBytes(data))
                foreach (int nibble in new[] { b >> 4, b & 0x0F })
                {
                    bits.Append('0');
                    for (int i = 0; i < 4; i++) bits.Append(((nibble >> i) & 1) == 1 ? "01" : "10");
                    bits.Append('1');
                }
            bits.Append('1', 10);

            // A 1 is sent as the low level and a 0 as the high level, the same on both channels.
            double framesPerBit = (double)sampleRate / baud;
            var samples = new List<byte>();
            for (int i = 0; i < bits.Length; i++)
            {
                int frames = (int)Math.Round((i + 1) * framesPerBit) - (int)Math.Round(i * framesPerBit);
                byte level = bits[i] == '1' ? Low : High;
                for (int f = 0; f < frames * 2; f++) samples.Add(level);
            }
            return samples.ToArray();
        }

        private static string Setting(string key, string defaultValue)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(MMDevice).Assembly.Location), "UniMagReader.ini");
            if (!File.Exists(file)) return defaultValue;
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (!line.StartsWith(";") && eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return defaultValue;
        }
    }
}
