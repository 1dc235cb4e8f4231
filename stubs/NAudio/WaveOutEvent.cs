// Stand-in for NAudio's WaveOutEvent, which plays through Windows' winmm.dll. Play reads the provider
// on a background thread at the pace of real time until it gives nothing more or Stop is called.
// Where the environment variable WAVEOUT_STUB_FILE names a file, what it reads is also written
// there as WAV, so that what played can be measured.
using System;
using System.Threading;

namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    private ISampleProvider _provider;
    private Thread _thread;
    private volatile bool _stopRequested;

    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

    public void Init(ISampleProvider provider)
    {
        _provider = provider;
    }

    public void Play()
    {
        PlaybackState = PlaybackState.Playing;
        _thread = new Thread(Run) { IsBackground = true };
        _thread.Start();
    }

    private void Run()
    {
        var file = Environment.GetEnvironmentVariable("WAVEOUT_STUB_FILE");
        using var writer = string.IsNullOrEmpty(file) ? null : new WaveFileWriter(file, _provider.WaveFormat);
        // A tenth of a second a read.
        var buffer = new float[_provider.WaveFormat.SampleRate * _provider.WaveFormat.Channels / 10];
        int read;
        while (!_stopRequested && (read = _provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            writer?.WriteSamples(buffer, 0, read);
            Thread.Sleep(100);
        }
        PlaybackState = PlaybackState.Stopped;
    }

    public void Stop()
    {
        _stopRequested = true;
        _thread?.Join();
    }

    public void Dispose()
    {
        Stop();
    }
}
