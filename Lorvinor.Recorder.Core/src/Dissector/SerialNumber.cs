/*
 * Wraps a raw 64-bit tag identifier in an immutable reference type so it can be compared, ordered,
 * hashed and printed by value. Implicit conversions let callers pass a ulong where a SerialNumber
 * is expected and get the number back again. Each conversion into SerialNumber allocates a new
 * instance, so identity never matters: every operator goes through Equals or CompareTo on the
 * stored number.
 */
using Lorvinor.Recorder.Core.Utilities;
using System;
namespace Lorvinor.Recorder.Core.Dissector
{
    /// <summary>
    /// Class to represent a serial number (UID) of a TAG like the one used in the Recorder.
    /// </summary>
    /// <param name="serialNumber">The serial number as a UInt64 value.</param>
    public sealed class SerialNumber(ulong serialNumber) : IEquatable<SerialNumber>, IComparable<SerialNumber>
    {
        /// <summary>
        /// Set once at construction and never changed, so hash codes and ordering stay stable while
        /// an instance sits in a dictionary or sorted set.
        /// </summary>
        private readonly ulong _serialNumber = serialNumber;

        /// <summary>
        /// Implicit cast operator that converts ulong to SerialNumber.
        /// </summary>
        public static implicit operator SerialNumber(ulong serialNumber)
        {
            return new SerialNumber(serialNumber);
        }

        /// <summary>
        /// Implicit cast operator that converts SerialNumber to ulong.
        /// </summary>
        public static implicit operator ulong(SerialNumber serialNumber)
        {
            // A null argument throws NullReferenceException here, because the field is read
            // without a check.
            return serialNumber._serialNumber;
        }

        /// <summary>
        /// Compare the serial number to another serial number.
        /// </summary>
        public int CompareTo(SerialNumber? other)
        {
            if (other is null)
            {
                // Any instance sorts after null, which matches the usual convention for CompareTo.
                return 1;
            }
            else
            {
                return _serialNumber.CompareTo(other._serialNumber);
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return AddressConverter.FormatSerialNumber(_serialNumber);
        }

        /// <inheritdoc />
        public bool Equals(SerialNumber? other)
        {
            return other is not null && other._serialNumber == _serialNumber;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }
            // Because the class is sealed, this exact-type test rejects the same objects an "is
            // SerialNumber" test would.
            if (obj.GetType() != typeof(SerialNumber))
            {
                return false;
            }
            return Equals((SerialNumber)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Keeps only the low 32 bits, so 0x1_0000_0005 and 5 share hash 5; equal numbers still
            // always hash alike.
            return (int)_serialNumber;
        }

        /// <inheritdoc />
        public static bool operator ==(SerialNumber? left, SerialNumber? right)
        {
            // Two nulls count as equal, while null and any instance do not.
            return left is null ? right is null : left.Equals(right);
        }

        /// <inheritdoc />
        public static bool operator !=(SerialNumber? left, SerialNumber? right)
        {
            return !(left is null ? right is null : left.Equals(right));
        }

        /// <summary>
        /// Greater than or equal operator.
        /// </summary>
        public static bool operator >=(SerialNumber left, SerialNumber right)
        {
            // A null left operand throws; a null right operand compares as smaller, so the result
            // is true.
            return left.CompareTo(right) >= 0;
        }
        /// <summary>
        /// Greater than operator.
        /// </summary>
        public static bool operator >(SerialNumber left, SerialNumber right)
        {
            return left.CompareTo(right) > 0;
        }
        /// <summary>
        /// Less than or equal operator.
        /// </summary>
        public static bool operator <=(SerialNumber left, SerialNumber right)
        {
            return left.CompareTo(right) <= 0;
        }
        /// <summary>
        /// Less than operator.
        /// </summary>
        public static bool operator <(SerialNumber left, SerialNumber right)
        {
            return left.CompareTo(right) < 0;
        }
    }
}
