/*
 * Test source that emits synthetic 15-byte frames at random intervals. OpenAsync publishes the
 * base Open event and then arms a one-shot timer. Each callback builds a frame, publishes it
 * through OnFrameReceived and re-arms the timer with a new delay. CloseAsync disposes the timer
 * and then publishes the Close event.
 */
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Dissector;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvinor.Recorder.Engine.Sources;

[JsonDiscriminator("RandomSource")]
public class RandomSourceConfiguration : SourceConfiguration
{
    public int MinDistance { get; set; } = 20;
    public int MaxDistance { get; set; } = 1000;
}

public class RandomSource : Source<RandomSourceConfiguration>
{
    public RandomSource(RandomSourceConfiguration configuration, IServiceProvider serviceProvider)
        : base(configuration, serviceProvider)
    {
    }

    public override async Task OpenAsync()
    {
        await base.OpenAsync();
        // Random.Next excludes its upper bound, so with the defaults the delay is 20 to 999 ms. An
        // Infinite period makes the timer fire once per arming.
        _timer = new Timer(TimerCallback, null, _random.Next(Configuration.MinDistance, Configuration.MaxDistance), Timeout.Infinite);
    }

    public override async Task CloseAsync()
    {
        if (_timer != null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }
        await base.CloseAsync();
    }

    private void TimerCallback(object state)
    {
        // A null timer means CloseAsync has already run, so a callback that lands after it emits
        // nothing.
        if (_timer != null)
        {
            byte[] bytes = new byte[15];
            bytes[0] = (byte)MessageCode.LDataInd;
            bytes[1] = 0;
            bytes[2] = 0b10111100;
            bytes[3] = 0b11100000;
            // Only bytes 4–7 and 11–14 vary between frames; every other byte has the same value in
            // each frame.
            _random.NextBytes(bytes.AsSpan(4, 4));
            bytes[8] = 5;
            bytes[10] = 0x80;
            _random.NextBytes(bytes.AsSpan(11, 4));
            OnFrameReceived(bytes);
            _timer.Change(_random.Next(Configuration.MinDistance, Configuration.MaxDistance), Timeout.Infinite);
        }
    }

    private static readonly Random _random = Random.Shared; // thread-safe: the timers of several sources call it at once
    private Timer _timer;
}
