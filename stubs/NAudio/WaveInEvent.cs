// Stand-in for the sound device off Windows: NAudio.WinMM's WaveInEvent records from winmm.dll,
// which exists only on Windows. This one plays a WAV file (MIC_WAV) in a loop as the microphone,
// or silence when MIC_WAV is unset.
using System.Diagnostics;

namespace NAudio.Wave
{
    /// <summary>
    /// Microphone stand-in: while recording, raises DataAvailable every BufferMilliseconds with
    /// that much audio in WaveFormat, read from the file named by MIC_WAV.
    /// </summary>
    public class WaveInEvent : IDisposable
    {
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public int BufferMilliseconds { get; set; } = 100;
        public int NumberOfBuffers { get; set; } = 2;
        public event EventHandler<WaveInEventArgs>? DataAvailable;

        private WaveFileReader? _reader;
        private Thread? _thread;
        private volatile bool _recording;

        /// <summary>Opens the MIC_WAV file here, so a missing file fails like a missing device.</summary>
        public void StartRecording()
        {
            if (_recording) throw new InvalidOperationException("Already recording");
            string? path = Environment.GetEnvironmentVariable("MIC_WAV");
            _reader = string.IsNullOrEmpty(path) ? null : new WaveFileReader(path);
            _recording = true;
            _thread = new Thread(Capture) { IsBackground = true, Name = "WaveInEvent" };
            _thread.Start();
        }

        public void StopRecording()
        {
            _recording = false;
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
            _thread = null;
            _reader?.Dispose();
            _reader = null;
        }

        public void Dispose() => StopRecording();

        private void Capture()
        {
            int bytes = WaveFormat.AverageBytesPerSecond / 1000 * BufferMilliseconds;
            bytes -= bytes % WaveFormat.BlockAlign;
            var clock = Stopwatch.StartNew();
            long due = 0;
            while (_recording)
            {
                var buf = new byte[bytes];
                if (_reader != null) FillLooped(_reader, buf);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buf, bytes));
                due += BufferMilliseconds;
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }

        /// <summary>Fills buf from the file, starting over at its end; an empty file leaves silence.</summary>
        private static void FillLooped(WaveFileReader reader, byte[] buf)
        {
            int off = 0;
            while (off < buf.Length)
            {
                int n = reader.Read(buf, off, buf.Length - off);
                if (n > 0) { off += n; continue; }
                if (reader.Position == 0) return;
                reader.Position = 0;
            }
        }
    }
}
