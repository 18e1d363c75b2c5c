using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CoreAudioApi;

namespace UniMagSDK_Desktop {
    /// <summary>
    /// Drives the audio-jack reader. The power tone and the commands go out as audio into the headset
    /// jack; what the reader sends back is recorded and decoded by WaveFrames. Each task runs on a thread
    /// of its own and ends with a TaskEvent; starting a task or UniMag_Stop ends the one running.
    /// </summary>
    public class UniMagSDK {
        private const string TAG = "UniMagSDK";
        private const string ACK = "06";
        private const int PowerToneFrequency = 2000;
        private const int CommandTimeout = 2000;
        private const int SwipeTimeout = 20000;
        private const int PollInterval = 20;

        private static UniMagSDK instance;
        private Profile profile = new Profile();
        private int taskId;

        public static event EventHandler<AttachmentEventArgs> AttachmentEvent;
        public static event EventHandler<ConnectionEventArgs> ConnectEvent;
        public static event EventHandler<TaskEventArgs> TaskEvent;
        public static event EventHandler<LogEventArgs> LogEvent;

        private UniMagSDK() { }

        /// <summary>
        /// There is one reader jack, so every caller gets the same instance.
        /// </summary>
        public static UniMagSDK UniMag_Activate() {
            return instance ?? (instance = new UniMagSDK());
        }

        internal static void OnLogEvent(LogEventArgs args) {
            LogEvent?.Invoke(null, args);
        }

        /// <summary>
        /// When set, commands are sent without first checking that something is in the jack.
        /// </summary>
        public bool IgnoreAttachment { get; set; }

        /// <summary>
        /// When set, the data read from the reader is also written to the hourly log file.
        /// </summary>
        public bool LogFile { get; set; }

        public ReaderType ReaderType { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Setting a profile sanitizes a copy of it; its baud and input rate set the decoder.
        /// </summary>
        public Profile Profile {
            get { return profile; }
            set {
                profile = value.Clone();
                string sanitized = profile.Sanitize();
                if (sanitized != null) Log.W(TAG, "{0}", sanitized);
                Log.I(TAG, "Profile {0}", profile);
            }
        }

        public bool UniMag_CheckHeadphones() {
            bool attached = MMDevice.HeadsetJack.IsPlugged;
            AttachmentEvent?.Invoke(this, new AttachmentEventArgs(attached));
            return attached;
        }

        public void UniMag_StartConnect() {
            Run(TaskType.Connect, id => {
                bool connected = SendCommand(id, CommandType.Activate, profile) == ACK;
                if (Stopped(id)) return;
                SetConnected(connected);
                RaiseTask(TaskType.Connect, connected ? TaskEventType.Success : TaskEventType.Timeout);
            });
        }

        /// <summary>
        /// Tries the current profile at each baud the reader can send at; the first one whose answer
        /// decodes is handed back in jackProfile (it is not applied).
        /// </summary>
        public void UniMag_StartAutoConfig() {
            Run(TaskType.AutoConfig, id => {
                foreach (int baud in new[] { 9600, 4800, 2400 }) {
                    Profile p = profile.Clone();
                    p.Baud = baud;
                    Log.I(TAG, "AutoConfig trying {0}", p);
                    string answer = SendCommand(id, CommandType.Activate, p);
                    if (Stopped(id)) return;
                    if (answer == ACK) {
                        RaiseTask(TaskType.AutoConfig, TaskEventType.Success, TaskEventArgsKey.jackProfile, p);
                        return;
                    }
                }
                RaiseTask(TaskType.AutoConfig, TaskEventType.Timeout);
            });
        }

        /// <summary>
        /// Enables the reader and waits for a swipe. Card data that does not decode ends the task with
        /// Success and a null readBuffer.
        /// </summary>
        public void UniMag_SwipeCard() {
            Run(TaskType.SwipeDetect, id => {
                if (SendCommand(id, CommandType.EnableSwipe, profile) != ACK) {
                    if (!Stopped(id)) RaiseTask(TaskType.SwipeDetect, TaskEventType.Timeout);
                    return;
                }
                RaiseTask(TaskType.SwipeDetect, TaskEventType.Started);
                byte[] recording = Listen(id, SwipeTimeout, profile.InputFrequency);
                if (Stopped(id)) return;
                if (recording == null) {
                    RaiseTask(TaskType.SwipeDetect, TaskEventType.Timeout);
                    return;
                }
                RaiseTask(TaskType.SwipeDetect, TaskEventType.Started, TaskEventArgsKey.eventMessage, "Card data received");
                string hex = Decode(recording);
                if (hex == "") Log.W(TAG, "Card data could not be decoded");
                RaiseTask(TaskType.SwipeDetect, TaskEventType.Success, TaskEventArgsKey.readBuffer, hex == "" ? null : HexToBytes(hex));
            });
        }

        public void UniMag_Stop() {
            Interlocked.Increment(ref taskId);
        }

        public void UniMag_DisConnect() {
            UniMag_Stop();
            SetConnected(false);
        }

        private void Run(TaskType task, Action<int> body) {
            int id = Interlocked.Increment(ref taskId);
            Log.I(TAG, "Start {0} ({1})", task, ReaderType);
            new Thread(() => body(id)) { IsBackground = true }.Start();
        }

        private bool Stopped(int id) {
            return id != Volatile.Read(ref taskId);
        }

        private void SetConnected(bool connected) {
            if (connected == IsConnected) return;
            IsConnected = connected;
            ConnectEvent?.Invoke(this, new ConnectionEventArgs(connected));
        }

        private void RaiseTask(TaskType task, TaskEventType eventType, TaskEventArgsKey? key = null, object value = null) {
            var extras = new Dictionary<TaskEventArgsKey, object>();
            if (key.HasValue) extras[key.Value] = value;
            TaskEvent?.Invoke(this, new TaskEventArgs(task, eventType, extras));
        }

        /// <summary>
        /// Plays the power tone and the command at full volume and returns the reader's decoded answer
        /// as hex: null when nothing came back, "" when it did not decode.
        /// </summary>
        private string SendCommand(int id, CommandType command, Profile p) {
            if (!IgnoreAttachment && !UniMag_CheckHeadphones()) {
                Log.W(TAG, "No reader in the headset jack");
                return null;
            }
            SetVolumeMax.Volume.SetVolumeMax();
            WaveFrames.SetCommParameters(p.Baud, p.OutputDirection, p.InputFrequency);
            MMDevice.HeadsetJack.Play(WaveFrames.makePowerWaveBuffer2(p.OutputFrequency, PowerToneFrequency, p.OutputDirection, p.OutputWaveType)
                .Concat(WaveFrames.synthesizeCommandString("02" + ((int)command).ToString("X2") + "03", p.OutputFrequency, p.OutputDirection, p.OutputWaveType)).ToArray());
            byte[] answer = Listen(id, CommandTimeout, p.InputFrequency);
            return answer == null ? null : Decode(answer);
        }

        /// <summary>
        /// Records until the reader sends something (a sample well off the middle level), the timeout
        /// passes or the task is stopped; null unless something was sent.
        /// </summary>
        private byte[] Listen(int id, int timeout, int sampleRate) {
            for (int waited = 0; waited < timeout && !Stopped(id); waited += PollInterval) {
                byte[] recording = MMDevice.HeadsetJack.Record(sampleRate);
                if (recording.Any(s => s < 0x40 || s > 0xC0)) return recording;
                Thread.Sleep(PollInterval);
            }
            return null;
        }

        private string Decode(byte[] recording) {
            WaveFrames.parseFlag = 1;
            string hex = WaveFrames.parseWaveData(recording, recording.Length);
            Log.WF(LogFile, TAG, "Read [{0}]", hex);
            return hex;
        }

        private static byte[] HexToBytes(string hex) {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
