/*
 * Plays a continuous sine tone through NAudio. The first PlayTone call builds the provider and
 * output device, and later calls only retune the running tone. StopTone tears both down, so the
 * next PlayTone builds them fresh. Muted starts true, so nothing sounds until it is cleared. After
 * Dispose, PlayTone does nothing.
 */
using System;
using NAudio.Wave;

namespace PowerPulseWin.Services;

/// <summary>
/// Tone generator based on the NAudio.WinMM Windows audio API.
/// SineWaveProvider produces the sound; a frequency change is applied to the running tone.
/// </summary>
public sealed class ToneService : IDisposable
{
    private WaveOutEvent?        _waveOut;
    private SineWaveProvider?    _provider;
    private readonly int         _sampleRate = 44100;
    private volatile bool        _disposed;

    public bool Muted { get; set; } = true;

    /// <summary>Plays a tone of the specified frequency in a loop.</summary>
    public void PlayTone(int frequencyHz)
    {
        if (_disposed || Muted) return;
        // A frequency outside the 20 to 20000 Hz range is ignored, and a running tone keeps its
        // current pitch.
        if (frequencyHz < 20 || frequencyHz > 20_000) return;

        if (_provider is null)
        {
            _provider = new SineWaveProvider(_sampleRate, frequencyHz);
            _waveOut  = new WaveOutEvent { DesiredLatency = 100 };
            _waveOut.Init(_provider);
            _waveOut.Play();
        }
        else
        {
            // Takes effect at the next buffer that Read fills, with no restart of the output.
            _provider.Frequency = frequencyHz;
        }
    }

    /// <summary>Stops the tone.</summary>
    public void StopTone()
    {
        if (_waveOut is not null)
        {
            _waveOut.Stop();
            _waveOut.Dispose();
            _waveOut = null;
        }
        // Clearing the provider makes the next PlayTone rebuild the output rather than only retune
        // it.
        _provider = null;
    }

    public void Dispose()
    {
        _disposed = true;
        StopTone();
    }

    // ── SineWaveProvider ───────────────────────────────────────────────────

    private class SineWaveProvider : ISampleProvider
    {
        private readonly int   _sampleRate;
        private          double _phase;
        /// <summary>
        /// Volatile because the caller writes it while the audio playback thread reads it.
        /// </summary>
        public           volatile int Frequency;

        public WaveFormat WaveFormat { get; }

        public SineWaveProvider(int sampleRate, int frequency)
        {
            _sampleRate = sampleRate;
            Frequency   = frequency;
            // Mono, 32-bit float samples.
            WaveFormat  = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Read once per buffer, so one buffer never mixes two pitches.
            int freq = Frequency;
            // For example, 440 Hz at 44100 samples per second gives 2π·440/44100 ≈ 0.0627 radians
            // per sample.
            double increment = 2.0 * Math.PI * freq / _sampleRate;

            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] = (float)(0.5 * Math.Sin(_phase));
                _phase += increment;
                // The phase carries over between buffers and frequency changes, so the waveform
                // stays continuous. The wrap keeps the phase small so it does not lose precision.
                if (_phase > 2.0 * Math.PI)
                    _phase -= 2.0 * Math.PI;
            }
            // Always reports a full buffer, so the stream never ends and plays until StopTone.
            return count;
        }
    }
}
