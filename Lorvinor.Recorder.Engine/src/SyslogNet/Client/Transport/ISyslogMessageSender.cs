using SyslogNet.Client.Serialization;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SyslogNet.Client.Transport
{
    /// <summary>
    /// A syslog message sender
    /// </summary>
    public interface ISyslogMessageSender : IDisposable
    {
        /// <summary>
        /// Disconnects, and then reconnects and authenticates the stream (if necessary).
        /// </summary>
        void Reconnect();


        /// <summary>
        /// Serializes and sends the <see cref="SyslogMessage"/> over the network
        /// </summary>
        /// <param name="message">The <see cref="SyslogMessage"/> message to be sent</param>
        /// <param name="serializer">The <see cref="ISyslogMessageSerializer"/> serializer used to serialize the message</param>
        void Send(SyslogMessage message, ISyslogMessageSerializer serializer);


        /// <summary>
        /// Serializes and sends the <see cref="SyslogMessage"/> messages over the network
        /// </summary>
        /// <param name="messages">The messages to be sent</param>
        /// <param name="serializer">The <see cref="ISyslogMessageSerializer"/> serializer used to serialize the message</param>
        void Send(IEnumerable<SyslogMessage> messages, ISyslogMessageSerializer serializer);
    }

    /// <summary>
    /// The transmission framing convention.
    /// </summary>
    public enum MessageTransfer
    {
        /// <summary>
        /// Octet Counting framing.
        /// </summary>
        OctetCounting,
        
        /// <summary>
        /// Non-transparent framing (Use when receiver is e.g. rsyslog).
        /// </summary>
        NonTransparentFraming
    }
}
