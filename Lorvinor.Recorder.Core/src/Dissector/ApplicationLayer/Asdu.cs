using Lorvinor.Recorder.Core.MetaData;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    /// <summary>
    /// Represents an ASDU (Application Service Data Unit), the data of a KNX Telegram, as if it follows the actual application layer and doesn't hold the ControlFields
    /// </summary>
    public class Asdu
    {
        public Asdu(byte[] rawAsdu) {

            RawAsdu = rawAsdu;
        }
        public byte[] RawAsdu { get; }
        public virtual string Format(IServiceProvider serviceProvider)
        {
            if (RawAsdu.Length == 0)
            {
                return string.Empty;
            }

            return Convert.ToHexString(RawAsdu);
        }

        public override string ToString()
        {
            return Format(null);
        }

        public virtual string ToString(string format)
        {
            return ToString();
        }
    }
}
