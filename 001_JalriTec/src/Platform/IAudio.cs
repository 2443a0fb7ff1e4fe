/*
 * Declares the sound outputs and the microphone input: a sink fed with 16-bit PCM at the rate and
 * channel count Configure set, call playback that pulls 20 ms frames, and call capture that hands
 * 20 ms frames of 16 kHz mono PCM to its callback. Disposing one ends it.
 */
using System;

namespace JalriTec.Platform;

/// <summary>Spielt 16-bit-PCM ab, das über Feed kommt.</summary>
public interface IAudioSink : IDisposable
{
    void Configure(int rate, int channels);
    void Feed(byte[] pcm);
}

/// <summary>Spielt den Anrufton ab: holt alle 20 ms einen Rahmen über pull.</summary>
public interface ICallPlayback : IDisposable
{
    void Start(Func<byte[]> pull);
}

/// <summary>Nimmt das Mikrofon auf und gibt 20-ms-Rahmen (16 kHz mono) an onFrame.</summary>
public interface ICallCapture : IDisposable
{
    void Start(Action<byte[]> onFrame);
}
