/*
 * Records traffic from a KNX bus through the Falcon SDK as a recorder source. OpenAsync has the
 * nested Falcon class unlock the SDK once per process, build connector parameters and connect.
 * After that, each received telegram is passed to OnNext as a FrameEvent, and connection changes
 * are passed as MetaEvents. When ReportBusload is positive, a one-second timer drains the bit
 * estimate that the receive handler accumulates and emits a BusloadEvent with average and peak
 * load once per report interval. A transient connect failure with a positive retry interval leaves
 * the source open without a bus and retries on a one-shot timer.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Lorvinor.Recorder.Core;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Dissector.AdditionalInfo;
using Lorvinor.Recorder.Core.Events;
using Dahomey.Json.Attributes;
using Knx.Falcon;
using Knx.Falcon.Configuration;
using Knx.Falcon.Discovery;
using Knx.Falcon.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ConnectorMode = Knx.Falcon.ConnectorMode;

namespace Lorvinor.Recorder.Engine.Sources;

public sealed class KnxSource : Source<KnxSourceConfiguration>, IAsyncDisposable
{
    private readonly ILogger<KnxSource> _logger;
    private Timer? _busloadCollectTimer;
    /// <summary>
    /// Start of the current busload reporting window; the elapsed time since it scales the average
    /// in OnBusloadCollectTimer.
    /// </summary>
    private DateTime _lastBusloadReport;
    /// <summary>
    /// Sum of estimated occupied bits drained since the last BusloadEvent, reset when one is
    /// emitted.
    /// </summary>
    private long _totalOccupiedBits;
    /// <summary>
    /// Highest per-second load seen in the current window, reported as the peak and then reset to
    /// zero.
    /// </summary>
    private byte _maxBusload;
    private Falcon? _falcon;

    public KnxSource(KnxSourceConfiguration configuration, IServiceProvider serviceProvider)
        : base(configuration, serviceProvider)
    {
        // Without a registered logger, a NullLogger is used, so the rest of the class never checks
        // for null.
        _logger = serviceProvider.GetService<ILogger<KnxSource>>() ?? new NullLogger<KnxSource>();
    }

    public static Task<KnxSourceConfiguration[]> ScanInterfacesAsync()
    {
        return Falcon.ScanInterfacesAsync();
    }

    public override async Task OpenAsync()
    {
        // A second open without a close in between throws, because it would otherwise replace a
        // live connection.
        if (_falcon is not null)
        {
            throw new InvalidOperationException("Already open");
        }

        await base.OpenAsync();

        try
        {
            // The same OnNext callback is given to the connection, so frame and meta events flow
            // into this source directly from the bus threads.
            var falcon = await Falcon.CreateAndConnectAsync(Configuration.ConnectionString, Configuration.InterfaceMode, Configuration.Password, Configuration.RetryOpen, Configuration.Id, OnNext, ServiceProvider.GetService<ILoggerFactory>() ?? new NullLoggerFactory(), _logger);
            _falcon = falcon;
        }
        catch (Exception e)
        {
            // The failure is logged here and rethrown, so _falcon stays null and no busload timer
            // is started.
            _logger.LogError(e, "Failed to open connection");
            throw;
        }

        // A zero or negative ReportBusload disables both the bit counting in the receive handler
        // and the busload timer.
        if (Configuration.ReportBusload.Ticks > 0)
        {
            _falcon.CollectEstimatedBusOccupiedBits = true;
            _lastBusloadReport = PreciseTime.UtcNow;
            // Due time zero makes the first tick drain the bits counted since the connection came
            // up, and ticks then follow every second.
            _busloadCollectTimer = new Timer(OnBusloadCollectTimer, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
    }

    public override async Task CloseAsync()
    {
        if (_busloadCollectTimer is not null)
        {
            // Timer.DisposeAsync completes after any running callback, so no busload tick can run
            // against the connection disposed below.
            await _busloadCollectTimer.DisposeAsync();
            _busloadCollectTimer = null;
        }

        if (_falcon is not null)
        {
            try
            {
                // Errors from disposing the connection are swallowed, so _falcon is still cleared
                // and base.CloseAsync still runs.
                await _falcon.DisposeAsync();
            }
            catch
            {
                // Ignore
            }

            _falcon = null;
        }

        await base.CloseAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Both fields are null after a first close, so a repeated dispose only repeats the base
        // close.
        await CloseAsync();
    }

    private void OnBusloadCollectTimer(object? state)
    {
        try
        {
            if (_falcon is null)
            {
                return;
            }

            // Reads and resets the shared counter in one atomic step, so bits added by the receive
            // handler meanwhile fall into the next tick.
            var bits = _falcon.GetAndClearEstimatedBusOccupiedBits();
            _totalOccupiedBits += bits;
            // Scales one second of bits by 96, for example 4800 bits gives 50, and the peak across
            // ticks is kept for the report.
            var busload = (byte)(bits / 96);
            if (busload > _maxBusload)
            {
                _maxBusload = busload;
            }

            var utcNow = PreciseTime.UtcNow;
            // The window closes on the first tick at or after the interval, so with one-second
            // ticks a 10 second interval reports about every 10 seconds.
            if (utcNow - _lastBusloadReport >= Configuration.ReportBusload)
            {
                var maxLoad = _maxBusload;
                // Divides by the measured elapsed seconds, not the configured interval, so a late
                // tick does not inflate the value: 288000 bits over 60 seconds gives 288000 / (60
                // * 96) = 50.
                var averageLoad = (byte)(_totalOccupiedBits / ((utcNow - _lastBusloadReport).TotalSeconds * 96));
                _lastBusloadReport = utcNow;
                _maxBusload = 0;
                _totalOccupiedBits = 0;
                OnNext(new BusloadEvent(utcNow, Configuration.Id, averageLoad, maxLoad));
            }
        }
        catch (Exception e)
        {
            // Exceptions are caught because one escaping a thread pool timer callback would end
            // the process.
            _logger.LogError(e, "Failed to collect busload information");
        }
    }

    private class Falcon : IAsyncDisposable
    {
        private readonly ILogger<KnxSource> _logger;
        /// <summary>
        /// Static, so the logger factory and the SDK unlock happen once per process for all
        /// connections; a failed unlock leaves it false and the next open tries again.
        /// </summary>
        private static bool _unlocked;
        private readonly ConnectorParameters _connectorParameters;
        private readonly ConnectorType _connectorType;
        private readonly KnxInterfaceMode _interfaceMode;
        private readonly TimeSpan _retryOpen;
        private readonly string _id;
        private Timer? _retryConnectTimer;
        private readonly Action<LoggerEvent> _onNext;
        private KnxBus? _bus;
        private long _estimatedBusOccupiedBits;
        private ushort _timeBase;
        private DateTime? _lastBusmonTimestamp;
        private uint? _lastRelativeTimestamp;

        /// <summary>
        /// Set by KnxSource when busload reporting is on; the receive handler only adds bit
        /// estimates while it is true.
        /// </summary>
        public bool CollectEstimatedBusOccupiedBits { get; set; }

        public long GetAndClearEstimatedBusOccupiedBits()
        {
            // The receive handler adds on a bus thread while the busload timer reads on another,
            // and the atomic swap keeps bits from being lost between reading and resetting.
            return Interlocked.Exchange(ref _estimatedBusOccupiedBits, 0);
        }

        public static async Task<KnxSourceConfiguration[]> ScanInterfacesAsync()
        {
            // USB interfaces come first and are numbered USB1, USB2 in discovery order; IP devices
            // are numbered separately from IP1.
            var usbInterfaces = KnxBus.GetAttachedUsbDevices().Select((p, i) => new KnxSourceConfiguration { Id = $"USB{i + 1}", ConnectionString = p.ToConnectionString() });
            var ipDevices = await Async.ToArray(KnxBus.DiscoverIpDevicesAsync(CancellationToken.None), CancellationToken.None);
            return usbInterfaces
                .Concat(ipDevices.Select((p, i) => new KnxSourceConfiguration { Id = $"IP{i + 1}", ConnectionString = p.ToConnectionString() }))
                .ToArray();
        }

        private Falcon(ConnectorParameters connectorParameters, KnxInterfaceMode interfaceMode, TimeSpan retryOpen, string id, Action<LoggerEvent> onNext, ILogger<KnxSource> logger)
        {
            _logger = logger;
            _connectorParameters = connectorParameters;
            _connectorType = _connectorParameters.Type;
            _interfaceMode = interfaceMode;
            _retryOpen = retryOpen;
            _id = id;
            _onNext = onNext;
        }

        /// <summary>
        /// Builds the connector parameters, makes a first connection attempt and returns the
        /// instance. The first call per process installs the logger bridge and unlocks the SDK,
        /// throwing NotSupportedException if the unlock is refused.
        /// </summary>
        public static async Task<Falcon> CreateAndConnectAsync(string? connectionString, KnxInterfaceMode interfaceMode, System.Security.SecureString? password, TimeSpan retryOpen, string id, Action<LoggerEvent> onNext, ILoggerFactory loggerFactory, ILogger<KnxSource> logger)
        {
            if (!_unlocked)
            {
                Logger.Factory = new FalconLoggerFactory(loggerFactory);

                if (!KnxBus.Unlock(0xB9, 2, UnlockCallback))
                {
                    logger.LogCritical("Failed to unlock Falcon SDK");
                    throw new NotSupportedException();
                }

                logger.LogInformation("Falcon v{Version}", typeof(KnxBus).Assembly.GetName().Version);
                _unlocked = true;
            }

            // A null connection string selects USB parameters with no device path, which
            // ConnectAsync resolves to the first attached device on each attempt.
            var connectorParameters = connectionString is null ? new UsbConnectorParameters() : ConnectorParameters.FromConnectionString(connectionString, password);
            if (connectorParameters is IpRoutingConnectorParameters ipRoutingConnectorParameters)
            {
                // IP routing connections are created with IP system broadcast turned off.
                ipRoutingConnectorParameters.EnableIPSystemBroadcast = false;
            }

            var falcon = new Falcon(
                connectorParameters,
                interfaceMode,
                retryOpen,
                id,
                onNext,
                logger);

            try
            {
                // A first connect that fails for a transient cause with a positive retry interval
                // returns with a retry scheduled, so the returned Falcon may have no bus yet. Any
                // other failure is final: it is reported as Unavailable and fails the open.
                await falcon.ConnectAsync();
            }
            catch (Exception)
            {
                // Any failure of the first connect emits ConnectionLost before rethrowing, so
                // consumers see the state even though the open fails.
                onNext(new MetaEvent(PreciseTime.UtcNow, id, MetaEventType.ConnectionLost));
                throw;
            }

            return falcon;
        }

        public async ValueTask DisposeAsync()
        {
            // A pending retry is stopped first, so it cannot connect a new bus after the close.
            if (_retryConnectTimer is not null)
            {
                await _retryConnectTimer.DisposeAsync();
                _retryConnectTimer = null;
            }

            await DisconnectAsync();
        }

        private async Task DisconnectAsync()
        {
            if (_bus is not null)
            {
                // Handlers are removed before the bus is disposed, so no message or state callback
                // runs against a bus being released.
                _bus.KnxMessageReceived -= KnxMessageReceived;
                _bus.ConnectionStateChanged -= ConnectionStateChanged;

                await _bus.DisposeAsync();
                _bus = null;
                // Clears the busmonitor timestamp state so that a later connection does not
                // continue from this one's references.
                _timeBase = 0;
                _lastBusmonTimestamp = null;
                _lastRelativeTimestamp = null;
            }
        }

        private void ScheduleRetryConnect(TimeSpan after)
        {
            // Each scheduled retry emits ConnectionLost, so repeated transient failures are
            // reported once per attempt.
            _onNext(new MetaEvent(PreciseTime.UtcNow, _id, MetaEventType.ConnectionLost));
            if (_retryConnectTimer is null)
            {
                // One-shot timer: the infinite period means it fires once per schedule, and later
                // schedules reuse it through Change.
                _retryConnectTimer = new Timer(RetryConnect, null, after, Timeout.InfiniteTimeSpan);
            }
            else
            {
                _retryConnectTimer.Change(after, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Timer callback for a scheduled retry. A transient failure reschedules inside
        /// ConnectAsync; any other failure throws, is swallowed here, and no further retry is
        /// scheduled.
        /// </summary>
        private async void RetryConnect(object? state)
        {
            try
            {
                await ConnectAsync();
            }
            catch (Exception)
            {
                // Ignored                
            }
        }

        private async Task ConnectAsync()
        {
            KnxBus? bus = null;
            try
            {
                // Resolve USB devices at connection time to get accurate host device info,
                // falling back to pre-discovered path if no device is currently attached
                var connectorParameters = _connectorParameters;
                // Only parameters without a device path are resolved; an explicit path is used
                // unchanged.
                if (connectorParameters is UsbConnectorParameters { DevicePath: null })
                {
                    // If no device is attached, the stored parameters are used as they are.
                    var usbDevice = KnxBus.GetAttachedUsbDevices().FirstOrDefault();
                    if (usbDevice is not null)
                    {
                        connectorParameters = UsbConnectorParameters.FromDiscovery(usbDevice);
                    }
                }

                // A fresh bus is created per attempt; the finally block releases it unless it
                // became _bus.
                bus = new KnxBus(connectorParameters);
                var connectedInBusmonMode = false;
                switch (_interfaceMode)
                {
                    case KnxInterfaceMode.LinkLayer:
                        await bus.ConnectAsync();
                        break;
                    case KnxInterfaceMode.Busmon:
                        await bus.ConnectAsync(ConnectorMode.BusmonitorMode);
                        connectedInBusmonMode = true;
                        break;
                    // Tries busmonitor mode first and falls back to link layer on the same bus
                    // only when the interface reports the mode as unsupported; any other failure
                    // propagates.
                    case KnxInterfaceMode.PreferBusmon:
                        try
                        {
                            await bus.ConnectAsync(ConnectorMode.BusmonitorMode);
                            connectedInBusmonMode = true;
                        }
                        catch (ConnectorException e)
                            when (e.Cause == ConnectorExceptionCause.UnsupportedConnectorMode)
                        {
                            await bus.ConnectAsync();
                        }

                        break;
                    default:
                        // An unknown mode is caught by the general handler below, logged and
                        // rethrown, and is never retried.
                        throw new ArgumentOutOfRangeException();
                }

                // _bus is set only after the connect succeeded, which the finally block uses to
                // tell a kept bus from a failed one.
                _bus = bus;
                _onNext(new MetaEvent(PreciseTime.UtcNow, _id, MetaEventType.ConnectionEstablished));
                // A successful retry stops the retry timer, so no further attempt fires.
                if (_retryConnectTimer is not null)
                {
                    await _retryConnectTimer.DisposeAsync();
                    _retryConnectTimer = null;
                }

                if (connectedInBusmonMode)
                {
                    _lastBusmonTimestamp = null;
                    _lastRelativeTimestamp = null;
                }
            }
            catch (ConnectorException connectorException)
            {
                // With retries enabled and a transient cause, the method returns normally with no
                // bus stored, and the caller sees the open as successful.
                if (_retryOpen > TimeSpan.Zero && IsTransient(connectorException))
                {
                    _logger.LogWarning("Failed to connect to {ConnectorParameters}: {ExceptionCause}; retrying later", _connectorParameters, connectorException.Cause);
                    ScheduleRetryConnect(_retryOpen);
                    return;
                }

                _logger.LogError("Failed to connect to {ConnectorParameters}: {ExceptionCause}", _connectorParameters, connectorException.Cause);
                throw;
            }
            catch (AggregateException aggregateException)
            {
                // Nested aggregates are flattened. A single inner exception is handled like a
                // direct ConnectorException and then thrown on its own, while several are rethrown
                // as the aggregate.
                var flattenedException = aggregateException.Flatten();
                if (flattenedException.InnerExceptions.Count == 1)
                {
                    var innerException = flattenedException.InnerExceptions.First();
                    if (innerException is ConnectorException connectorException)
                    {
                        if (_retryOpen > TimeSpan.Zero && IsTransient(connectorException))
                        {
                            _logger.LogWarning("Failed to connect to {ConnectorParameters}: {ExceptionCause}; retrying later", _connectorParameters, connectorException.Cause);
                            ScheduleRetryConnect(_retryOpen);
                            return;
                        }
                        _logger.LogError("Failed to connect to {ConnectorParameters}: {ExceptionCause}", _connectorParameters, connectorException.Cause);
                    }
                    else
                    {
                        _logger.LogError("Failed to connect to {ConnectorParameters}: {ExceptionMessage}", _connectorParameters, aggregateException.Message);
                    }

                    throw innerException;
                }

                _logger.LogError("Failed to connect to {ConnectorParameters}: {ExceptionMessage}", _connectorParameters, aggregateException.Message);
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to connect to {ConnectorParameters}: {ExceptionMessage}", _connectorParameters, e.Message);
                throw;
            }
            finally
            {
                // A bus whose connect failed is released; only a connected one is kept in _bus.
                if (bus is not null && bus != _bus)
                {
                    await bus.DisposeAsync();
                }
            }

            // Handlers are attached only after a bus was stored, so a retry-scheduled return
            // subscribes to nothing.
            if (_bus is not null)
            {
                _bus.ConnectionStateChanged += ConnectionStateChanged;
                _bus.KnxMessageReceived += KnxMessageReceived;
            }
        }

        /// <summary>
        /// The listed causes are treated as worth retrying; any other cause makes a connect failure
        /// final.
        /// </summary>
        private bool IsTransient(ConnectorException connectorException)
        {
            switch (connectorException.Cause)
            {
                case ConnectorExceptionCause.Unknown:
                case ConnectorExceptionCause.NoSuccess:
                case ConnectorExceptionCause.SendingFailed:
                case ConnectorExceptionCause.Timeout:
                case ConnectorExceptionCause.OperationCancelled:
                case ConnectorExceptionCause.ConnectionLost:
                case ConnectorExceptionCause.CommunicationError:
                case ConnectorExceptionCause.MissingParameter:
                case ConnectorExceptionCause.DeviceNotFound:
                case ConnectorExceptionCause.UsbCommunicationError:
                case ConnectorExceptionCause.ProtocolError:
                case ConnectorExceptionCause.SendFrameError:
                case ConnectorExceptionCause.NoMoreConnections:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps Connected to ConnectionEstablished and every other state to ConnectionLost; events
        /// arriving after _bus was cleared are ignored.
        /// </summary>
        private void ConnectionStateChanged(object sender, EventArgs args)
        {
            if (_bus is not null)
            {
                var state = _bus.ConnectionState;
                if (state == BusConnectionState.Connected)
                {
                    _logger.LogInformation("BusStateChanged {ConnectionState}", state);
                }
                else
                {
                    _logger.LogWarning("BusStateChanged {ConnectionState}", state);
                }

                var meta = new MetaEvent(PreciseTime.UtcNow, _id, state == BusConnectionState.Connected ? MetaEventType.ConnectionEstablished : MetaEventType.ConnectionLost);
                _onNext(meta);
            }
        }

        private void KnxMessageReceived(object sender, KnxMessageEventArgs args)
        {
            var utcNow = PreciseTime.UtcNow;
            if (CollectEstimatedBusOccupiedBits)
            {
                // The estimate is added atomically because the busload timer drains the same
                // counter from another thread.
                var bitTime = CalculateTpBitTime(args.RawMessage.Span);
                Interlocked.Add(ref _estimatedBusOccupiedBits, bitTime);
            }

            // The first octet is the message code; only busmonitor indications are parsed for
            // additional info.
            if (args.RawMessage.Span[0] == (byte)MessageCode.LBusmonInd)
            {
                var message = KnxMessage.Create(args.RawMessage.ToArray(), BusmonFrameFormat.Tp);
                var additionalInfo = message.AdditionalInfo.ToArray();
                var busmonitorInfo = additionalInfo.OfType<BusmonitorStatusInfo>().FirstOrDefault();
                if (busmonitorInfo is not null)
                {
                    // A frame-loss flag emits InterfaceFrameLoss before the frame itself is passed
                    // on.
                    if (busmonitorInfo.FrameLost)
                    {
                        _onNext(new MetaEvent(utcNow, _id, MetaEventType.InterfaceFrameLoss));
                    }
                }

                if (_timeBase != 0)
                {
                    var extendedRelativeTimestampInfo = additionalInfo.OfType<ExtendedRelativeTimestampInfo>().FirstOrDefault();
                    if (extendedRelativeTimestampInfo is not null)
                    {
                        // Attempt to adjust busmon's time stamp to emulate the timestamps before KNXnet/IP's 1h limit
                        // (which resets the busmon's note to zero and updates the reference time)
                        if (_lastBusmonTimestamp.HasValue && _lastRelativeTimestamp.HasValue)
                        {
                            var changeInMilliSeconds = (extendedRelativeTimestampInfo.Ticks - _lastRelativeTimestamp.Value) * _timeBase / 1_000_000.0;
                            var deviation = (utcNow - _lastBusmonTimestamp.Value).TotalMilliseconds - changeInMilliSeconds;
                            if (Math.Abs(deviation) < 5000)
                            {
                                utcNow = _lastBusmonTimestamp.Value.AddMilliseconds(changeInMilliSeconds);
                            }
                        }

                        _lastBusmonTimestamp = utcNow;
                        _lastRelativeTimestamp = extendedRelativeTimestampInfo.Ticks;
                    }
                }
            }

            // Every message, busmonitor or not, ends in one FrameEvent with its own copy of the
            // raw bytes, after any meta events for it.
            _onNext(new FrameEvent(utcNow, _id, args.RawMessage.ToArray()));
        }

        /// <summary>
        /// Estimates the bits a telegram occupies on the bus from its octet count, adding a fixed
        /// overhead plus 13 bits per counted octet.
        /// </summary>
        private long CalculateTpBitTime(ReadOnlySpan<byte> telegram)
        {
            // https://support.knx.org/hc/en-us/articles/360008623499-Bus-throughput-of-KNX-service-can-I-calculate-it

            var messageCode = (MessageCode)telegram[0];
            int octetCount = telegram.Length;

            if (octetCount >= 2)
            {
                var additionalInfoLength = telegram[1];
                // Removes the additional-info length octet and the additional info, so the
                // message-code octet stays counted.
                octetCount -= 1 + additionalInfoLength;
                if (messageCode != MessageCode.LBusmonInd && telegram.Length > 2 + additionalInfoLength)
                {
                    // Possibly an extended frame, which has an LData.length octet in addition
                    // However, there is no easy way to tell, because LSDU can itself end in an octet with bit 7 set.
                    // Hence, we look at the next octet to make sure.
                    // The next octet typically (or only?) has bit 7 set in extended frames, since it would be source and dest address
                    if ((telegram[2 + additionalInfoLength] & 0x80) != 0)
                    {
                        // For non-busmonitor messages whose octet after the additional info has
                        // bit 7 set, one more octet is left out of the count.
                        octetCount--;
                    }
                }
            }

            // An 11-octet busmonitor telegram with no additional info counts 10 octets: 53 + 10 *
            // 13 - 2 = 181. An 11-octet non-busmonitor one whose third octet has bit 7 set counts
            // 9 octets: 53 + 117 - 2 = 168, and with 26 added below that gives 194.
            var dataBits = 53 + octetCount * 13 - 2;
            if (messageCode != MessageCode.LBusmonInd)
            {
                // The L2 busmonitoring messages have an extra octet
                dataBits += 26;
            }

            return dataBits;
        }

        /// <summary>
        /// Answers the SDK unlock challenge. It rebuilds an RSA private key from the stored bytes
        /// and decrypts the challenge with PKCS#1 v1.5 padding.
        /// </summary>
        private static byte[] UnlockCallback(byte[] challenge)
        {
            RSAParameters rsaParameters = default;
            var array = new byte[_unlockChallengeResponse.Length - 16];
            for (int i = 0; i < array.Length; i++)
            {
                // Each byte after the first 16 is XORed with the byte at the same index modulo 16
                // among those first 16.
                array[i] = (byte)(_unlockChallengeResponse[i + 16] ^ _unlockChallengeResponse[i & 0xF]);
            }

            var offs = 0;
            byte[] ExtractNext()
            {
                // Each field is one length octet followed by that many bytes, so a field is at
                // most 255 bytes, and offs moves past both.
                var n = new byte[array[offs++]];
                Array.Copy(array, offs, n, 0, n.Length);
                offs += n.Length;
                return n;
            }

            // The fields are read in this fixed order, so the stored bytes must hold them in the
            // same sequence.
            rsaParameters.Modulus = ExtractNext();
            rsaParameters.Exponent = ExtractNext();
            rsaParameters.P = ExtractNext();
            rsaParameters.Q = ExtractNext();
            rsaParameters.DP = ExtractNext();
            rsaParameters.DQ = ExtractNext();
            rsaParameters.InverseQ = ExtractNext();
            rsaParameters.D = ExtractNext();

            // The provider is disposed once the challenge has been decrypted.
            using var rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            rsaCryptoServiceProvider.ImportParameters(rsaParameters);
            return rsaCryptoServiceProvider.Decrypt(challenge, RSAEncryptionPadding.Pkcs1);
        }

        // Unlock key placeholder
        private static readonly byte[] _unlockChallengeResponse = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    }

    /// <summary>
    /// Bridges the SDK's logger abstraction to Microsoft.Extensions.Logging; it is installed once
    /// through Logger.Factory on the first connection.
    /// </summary>
    private class FalconLoggerFactory : IFalconLoggerFactory
    {
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;

        public FalconLoggerFactory(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public IFalconLogger GetLogger(string name)
        {
            // Each name the SDK asks for becomes the category of the created logger.
            return new FalconLogger(_loggerFactory.CreateLogger(name));
        }
    }

    private class FalconLogger : IFalconLogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public FalconLogger(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Level checks are answered by the wrapped logger, so the SDK skips building messages the
        /// host filters out.
        /// </summary>
        public bool IsDebugEnabled => _logger.IsEnabled(LogLevel.Debug);

        public bool IsErrorEnabled => _logger.IsEnabled(LogLevel.Error);

        public bool IsInfoEnabled => _logger.IsEnabled(LogLevel.Information);

        public bool IsWarnEnabled => _logger.IsEnabled(LogLevel.Warning);

        public void Debug(object? message)
        {
            // The message object is logged through its ToString, and a null message passes null
            // on.
            _logger.LogDebug(message?.ToString());
        }

        public void Debug(object? message, Exception exception)
        {
            _logger.LogDebug(exception, message?.ToString());
        }

        public void DebugFormat(string format, params object[] args)
        {
            // The SDK's format string and arguments are passed as a message template and its
            // arguments.
            _logger.LogDebug(format, args);
        }

        public void Error(object? message)
        {
            _logger.LogError(message?.ToString());
        }

        public void Error(object? message, Exception exception)
        {
            _logger.LogError(exception, message?.ToString());
        }

        public void ErrorFormat(string format, params object[] args)
        {
            _logger.LogError(format, args);
        }

        public void Info(object? message)
        {
            _logger.LogInformation(message?.ToString());
        }

        public void Info(object? message, Exception exception)
        {
            _logger.LogInformation(exception, message?.ToString());
        }

        public void InfoFormat(string format, params object[] args)
        {
            _logger.LogInformation(format, args);
        }

        public void Warn(object? message)
        {
            _logger.LogWarning(message?.ToString());
        }

        public void Warn(object? message, Exception exception)
        {
            _logger.LogWarning(exception, message?.ToString());
        }

        public void WarnFormat(string format, params object[] args)
        {
            _logger.LogWarning(format, args);
        }
    }
}
