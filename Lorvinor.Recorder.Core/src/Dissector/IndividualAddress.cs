/*
 * Wraps a 16-bit device address and gives it value semantics: equality, hashing and ordering all
 * reduce to the stored number, and the implicit conversions let a ushort and an address stand in
 * for each other. Text output is delegated to AddressConverter, and the parameterless ToString
 * picks the leading-zero form.
 */
using System;
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector
{
    public sealed class IndividualAddress : KnxAddress, IEquatable<IndividualAddress>, IComparable<IndividualAddress>
    {
        public IndividualAddress(ushort address) : base(address) { }

        /// <summary>
        /// Always allocates a new instance, so two conversions of the same number are equal by
        /// value but not by reference.
        /// </summary>
        public static implicit operator IndividualAddress(ushort address)
        {
            return new IndividualAddress(address);
        }

        public static implicit operator ushort(IndividualAddress address)
        {
            return address.Address;
        }

        /// <summary>
        /// A null argument sorts below every address; otherwise the order is that of the raw
        /// numbers, so comparing 0x1101 with 0x1102 gives a negative result.
        /// </summary>
        public int CompareTo(IndividualAddress other)
        {
            if (ReferenceEquals(other, null))
                return 1;
            return Address.CompareTo(other.Address);
        }

        public override string ToString()
        {
            return AddressConverter.FormatIndividualAddressWithLeadingZeroes(Address);
        }

        public override string ToString(string format, IFormatProvider formatProvider)
        {
            // Only "D" and "Z" are recognised; any other format, null included, falls back to
            // ToString, and formatProvider is never used.
            switch (format)
            {
                case "D":
                    return AddressConverter.FormatIndividualAddress(Address);
                case "Z":
                    return AddressConverter.FormatIndividualAddressWithLeadingZeroes(Address);
                default:
                    return ToString();
            }
        }

        public bool Equals(IndividualAddress other)
        {
            return !ReferenceEquals(other, null) && other.Address == Address;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // The exact type test means a GroupAddress holding the same number never compares
            // equal.
            if (obj.GetType() != typeof(IndividualAddress))
                return false;
            return Equals((IndividualAddress) obj);
        }

        public override int GetHashCode()
        {
            // The ushort widens to int, so equal addresses get equal hash codes and every code
            // lies in 0 to 65535.
            return Address;
        }

        public static bool operator ==(IndividualAddress left, IndividualAddress right)
        {
            if (ReferenceEquals(left, null))
                return ReferenceEquals(right, null);
            return left.Equals(right);
        }

        public static bool operator !=(IndividualAddress left, IndividualAddress right)
        {
            return !(left == right);
        }

        public static bool operator >=(IndividualAddress left, IndividualAddress right)
        {
            // The left operand must be non-null because CompareTo is called on it, while a null
            // right operand counts as smaller.
            return left.CompareTo(right) >= 0;
        }

        public static bool operator >(IndividualAddress left, IndividualAddress right)
        {
            return left.CompareTo(right) > 0;
        }

        public static bool operator <=(IndividualAddress left, IndividualAddress right)
        {
            return left.CompareTo(right) <= 0;
        }

        public static bool operator <(IndividualAddress left, IndividualAddress right)
        {
            return left.CompareTo(right) < 0;
        }
    }
}
