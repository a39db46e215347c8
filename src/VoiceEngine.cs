/*
 * Captures microphone audio and cuts it into 20 ms mono 48 kHz frames. Each frame is Opus-encoded
 * and handed to OnFrame subscribers, and incoming Opus packets are decoded into a buffered speaker
 * output. Start creates the codec pair and then opens the speaker and the microphone
 * independently. Capture runs on the audio callback thread and produces frames only while Talking
 * is set. _bufLock serializes the accumulator and the shared encode buffer between capture and
 * SendTestTone, and Stop tears the devices down.
 */
using System;
using NAudio.Wave;
using Concentus;
using Concentus.Enums;

namespace Rentatra.Client.Shared
{
    public sealed class VoiceConfig
    {
        public string VoiceHost = "voice.rentatra.com";
        public int VoicePort = 64738;
        public string Callsign = "";
        public string Password = "";
    }

    public class VoiceEngine
    {
        public const int SampleRate = 48000;
        public const int FrameMs = 20;
        /// <summary>
        /// 48000 / 1000 * 20 = 960 samples per frame.
        /// </summary>
        public const int FrameSamples = SampleRate / 1000 * FrameMs; // 960
        private readonly Action<string> _log;
        private readonly object _bufLock = new object();
        /// <summary>
        /// Six frames, which is 5760 samples or 120 ms of backlog.
        /// </summary>
        private short[] _acc = new short[FrameSamples * 6];
        /// <summary>
        /// Reused for every encode; each result is copied out before being passed on.
        /// </summary>
        private byte[] _encBuf = new byte[512];
        /// <summary>
        /// Three frames (2880 samples, 60 ms) is the most that one decode here can return.
        /// </summary>
        private short[] _decBuf = new short[FrameSamples * 3];
        private WaveInEvent _mic;
        private WaveOutEvent _spk;
        private BufferedWaveProvider _playBuf;
        private IOpusEncoder _enc;
        private IOpusDecoder _dec;
        /// <summary>
        /// volatile because it is read on the capture callback thread.
        /// </summary>
        public volatile bool Talking;
        private int _accLen;
        public event Action<byte[]> OnFrame;
        public bool MicOk { get; private set; }
        public bool SpkOk { get; private set; }
        public long SentFrames { get; private set; }
        public long RecvFrames { get; private set; }

        public VoiceEngine(Action<string> log) { _log = log; }

        public bool Start()
        {
            try
            {
                // A codec failure aborts Start; a device failure only clears that device's flag.
                _enc = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP, null);
                _dec = OpusCodecFactory.CreateDecoder(SampleRate, 1, null);
                _enc.Bitrate = 32000;
            }
            catch (Exception e) { _log("语音编解码初始化失败: " + e.Message); return false; }

            try
            {
                // BufferLength is in bytes: 48000 bytes is 24000 16-bit samples, or 0.5 s, and
                // audio that overflows is discarded.
                _playBuf = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 1))
                {
                    BufferLength = SampleRate,
                    DiscardOnBufferOverflow = true,
                };
                _spk = new WaveOutEvent(); _spk.Init(_playBuf); _spk.Play();
                SpkOk = true;
            }
            catch (Exception e) { _log("扬声器初始化失败（听不到别人）: " + e.Message); }

            try
            {
                _mic = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(SampleRate, 16, 1),
                    BufferMilliseconds = FrameMs,
                    NumberOfBuffers = 4,
                };
                _mic.DataAvailable += OnMicData;
                _mic.StartRecording();
                MicOk = true;
            }
            catch (Exception e) { _log("麦克风初始化失败（说不出话）: " + e.Message); }

            // Succeeds if at least one device opened.
            return MicOk || SpkOk;
        }

        private void OnMicData(object s, WaveInEventArgs e)
        {
            if (!Talking || e.BytesRecorded == 0) return;
            // Converts the byte count into a count of 16-bit samples.
            int n = e.BytesRecorded / 2;
            lock (_bufLock)
            {
                // On overflow the pending samples are discarded, and a single chunk larger than
                // the whole buffer is dropped.
                if (_accLen + n > _acc.Length) { _accLen = 0; if (n > _acc.Length) return; }
                Buffer.BlockCopy(e.Buffer, 0, _acc, _accLen * 2, n * 2);
                _accLen += n;
                // Example: 1500 pending samples yield one frame, and the remaining 540 are moved
                // to the front.
                while (_accLen >= FrameSamples)
                {
                    var frame = new short[FrameSamples];
                    Array.Copy(_acc, 0, frame, 0, FrameSamples);
                    Array.Copy(_acc, FrameSamples, _acc, 0, _accLen - FrameSamples);
                    _accLen -= FrameSamples;
                    EncodeFrame(frame);
                }
            }
        }

        private void EncodeFrame(short[] pcm)
        {
            try
            {
                int len = _enc.Encode(pcm.AsSpan(), FrameSamples, _encBuf.AsSpan(), _encBuf.Length);
                if (len <= 0) return;
                // A copy is needed because _encBuf is overwritten by the next encode.
                var opus = new byte[len];
                Array.Copy(_encBuf, 0, opus, 0, len);
                SentFrames++;
                // Subscribers run synchronously while the caller still holds _bufLock; exceptions
                // are swallowed by the catch.
                OnFrame?.Invoke(opus);
            }
            catch { }
        }

        public void PlayOpus(byte[] opus)
        {
            if (!SpkOk || opus == null || opus.Length == 0) return;
            try
            {
                // Decoding is skipped when the speaker failed, so RecvFrames counts only packets
                // that were decoded and queued.
                int n = _dec.Decode(opus.AsSpan(), _decBuf.AsSpan(), _decBuf.Length, false);
                if (n <= 0) return;
                RecvFrames++;
                int bytes = n * 2;
                var pcmBytes = new byte[bytes];
                Buffer.BlockCopy(_decBuf, 0, pcmBytes, 0, bytes);
                _playBuf.AddSamples(pcmBytes, 0, bytes);
            }
            catch { }
        }

        public void SendTestTone(int ms = 1500)
        {
            if (_enc == null) return; // 编码器都没起就别发波形

            // 1500 ms gives 75 frames, and anything under 20 ms still gives one.
            int frames = Math.Max(1, ms / FrameMs);
            // dp is the per-sample phase step for 440 Hz. Carrying the phase across frames keeps
            // the tone continuous, and its peak is 8000 out of 32767.
            double phase = 0, dp = 2 * Math.PI * 440.0 / SampleRate;
            for (int f = 0; f < frames; f++)
            {
                var pcm = new short[FrameSamples];
                for (int i = 0; i < FrameSamples; i++) { pcm[i] = (short)(Math.Sin(phase) * 8000); phase += dp; }
                // Takes the lock because it shares _encBuf with capture. It ignores Talking and
                // encodes the frames back to back without pacing.
                lock (_bufLock) EncodeFrame(pcm);
            }
        }

        public void Stop()
        {
            // Talking is cleared first so that capture callbacks stop producing frames during
            // teardown.
            Talking = false;
            try { _mic?.StopRecording(); _mic?.Dispose(); } catch { }
            // Each teardown step has its own try, so a failure in one still lets the rest run.
            try { _spk?.Stop(); _spk?.Dispose(); } catch { }
            try { _playBuf?.ClearBuffer(); } catch { }
            _mic = null; _spk = null; _playBuf = null;
            MicOk = SpkOk = false;
        }
    }
}
