using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.NetworkInformation;

namespace SyslogNet.Client.Serialization
{
    /// <summary>
    /// Syslog message serializer interface
    /// </summary>
    public interface ISyslogMessageSerializer
    {
        /// <summary>
        /// Serializes a <see cref="SyslogMessage"/> 
        /// </summary>
        /// <param name="message">Message to be serialized</param>
        /// <param name="stream">The output stream where the serialized message will be written to</param>
        void Serialize(SyslogMessage message, Stream stream);
    }
}
