/*
 * Wraps a 16-bit group address that converts implicitly to and from ushort. It renders the address
 * in two- or three-level notation, plain or zero-padded, and shows address 0 as "Broadcast".
 * Equality, hashing and ordering use only the numeric address.
 */
using System;
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector;

public sealed class GroupAddress : KnxAddress, IEquatable<GroupAddress>, IComparable<GroupAddress>
{
	public GroupAddress(ushort address) : base(address)
	{
	}

	public static implicit operator GroupAddress(ushort address)
	{
		return new GroupAddress(address);
	}

	public static implicit operator ushort(GroupAddress address)
	{
		return address.Address;
	}

	public int CompareTo(GroupAddress? other)
	{
		if (other is null) return 1;
		return Address.CompareTo(other.Address);
	}

	public override string ToString()
	{
		if (Address == 0)
			return "Broadcast";
		return AddressConverter.FormatGroupAddressWithLeadingZeroes(Address, 3);
	}

	public override string ToString(string format, IFormatProvider formatProvider)
	{
		if (Address == 0)
			return "Broadcast";
		// "D2" and "D3" select plain two- or three-level text, and "Z2" and "Z3" select
		// zero-padded text. A bare "D" or "Z" means three levels, and any other format falls back
		// to ToString.
		return format switch
		{
			"D2" => AddressConverter.FormatGroupAddress(Address, 2),
			"D3" or "D" => AddressConverter.FormatGroupAddress(Address, 3),
			"Z2" => AddressConverter.FormatGroupAddressWithLeadingZeroes(Address, 2),
			"Z3" or "Z" => AddressConverter.FormatGroupAddressWithLeadingZeroes(Address, 3),
			_ => ToString()
		};
	}

	public bool Equals(GroupAddress? other)
	{
		return other is not null && other.Address == Address;
	}

	public override bool Equals(object? obj)
	{
		if (obj is null) return false;
		// The object must be exactly a GroupAddress, so an address of another kind with the same
		// number is never equal.
		if (obj.GetType() != typeof(GroupAddress)) return false;
		return Equals((GroupAddress) obj);
	}

	public override int GetHashCode()
	{
		// The address number is its own hash, so equal addresses always hash alike.
		return Address;
	}

	public static bool operator ==(GroupAddress left, GroupAddress right)
	{
		// Two nulls compare equal, and a null on one side only compares unequal.
		if (left is null) return right is null;
		return left.Equals(right);
	}

	public static bool operator !=(GroupAddress left, GroupAddress right)
	{
		if (left is null) return right is not null;
		return !left.Equals(right);
	}

	public static bool operator >=(GroupAddress left, GroupAddress right)
	{
		return left.CompareTo(right) >= 0;
	}

	public static bool operator >(GroupAddress left, GroupAddress right)
	{
		return left.CompareTo(right) > 0;
	}

	public static bool operator <=(GroupAddress left, GroupAddress right)
	{
		return left.CompareTo(right) <= 0;
	}

	public static bool operator <(GroupAddress left, GroupAddress right)
	{
		return left.CompareTo(right) < 0;
	}
}
