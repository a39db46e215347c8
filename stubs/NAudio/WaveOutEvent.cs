// Stand-in for the sound device off Windows: NAudio.WinMM's WaveOutEvent plays through winmm.dll,
// which exists only on Windows. This one reads the provider at the real-time rate and writes what
// it reads to the WAV file named by SPEAKER_WAV, or drops it when SPEAKER_WAV is unset.
using System.Diagnostics;

namespace NAudio.Wave
{
    /// <summary>
    /// Speaker stand-in: while playing, pulls 20 ms of audio every 20 ms from the provider given to
    /// Init and records it to SPEAKER_WAV.
    /// </summary>
    public class WaveOutEvent : IDisposable
    {
        private const int ChunkMs = 20;
        private IWaveProvider? _source;
        private WaveFileWriter? _writer;
        private Thread? _thread;
        private volatile bool _playing;

        /// <summary>Creates the SPEAKER_WAV file here, so a path that can't be written fails like a missing device.</summary>
        public void Init(IWaveProvider waveProvider)
        {
            _source = waveProvider;
            string? path = Environment.GetEnvironmentVariable("SPEAKER_WAV");
            if (!string.IsNullOrEmpty(path)) _writer = new WaveFileWriter(path, waveProvider.WaveFormat);
        }

        public void Play()
        {
            if (_source == null) throw new InvalidOperationException("Must call Init first");
            if (_playing) return;
            _playing = true;
            _thread = new Thread(Render) { IsBackground = true, Name = "WaveOutEvent" };
            _thread.Start();
        }

        public void Stop()
        {
            _playing = false;
            _thread?.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
            _writer?.Dispose();
            _writer = null;
        }

        private void Render()
        {
            var fmt = _source!.WaveFormat;
            var buf = new byte[fmt.AverageBytesPerSecond / 1000 * ChunkMs];
            var clock = Stopwatch.StartNew();
            long due = 0;
            while (_playing)
            {
                int n = _source.Read(buf, 0, buf.Length);
                if (n > 0) _writer?.Write(buf, 0, n);
                due += ChunkMs;
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
    }
}
