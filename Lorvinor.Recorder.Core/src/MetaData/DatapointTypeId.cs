/*
 * Holds a data-point type as a main type number plus an optional subtype, where -1 means no
 * subtype, either built directly or parsed from text such as "DPT-9", "DPST-5-1" or "5.001". Parse
 * and TryParse strip a leading prefix, keep the text before the first space and split the rest on
 * '.', '_' or '-', using at most two numbers. Equality, hashing and ordering all use the pair
 * (type, subtype), so instances work as keys and sort by type, then subtype.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Lorvinor.Recorder.Core.MetaData;

public sealed class DatapointTypeId : IEquatable<DatapointTypeId>, IComparable<DatapointTypeId>, IComparable
{
	private readonly int _type;
	private readonly int _subtype;

	public DatapointTypeId(int type, int subtype = -1)
	{
		_type = type;
		_subtype = subtype;
	}

	public static DatapointTypeId Parse(string? dpt)
	{
		// Null or empty input returns null instead of throwing, while a non-numeric part makes
		// Convert.ToInt32 throw.
		if (string.IsNullOrEmpty(dpt)) return null;
		if (dpt.StartsWith("DPT-"))
			dpt = dpt.Substring("DPT-".Length);
		else if (dpt.StartsWith("DPST-"))
			dpt = dpt.Substring("DPST-".Length);
		// Trace: "DPST-5-1 Switch" loses its prefix, keeps "5-1", and splits into 5 and 1.
		dpt = dpt.Split(' ')[0];
		var parts = dpt
			.Split('.', '_', '-')
			.Take(2)
			.Select(s => Convert.ToInt32(s))
			.ToArray();
		return new DatapointTypeId(parts[0], parts.Length >= 2 ? parts[1] : -1);
	}

	public static bool TryParse(string? dpt, [MaybeNullWhen(false)] out DatapointTypeId value)
	{
		value = null;
		if (string.IsNullOrEmpty(dpt)) return false;
		if (dpt.StartsWith("DPT-"))
			dpt = dpt.Substring("DPT-".Length);
		else if (dpt.StartsWith("DPST-"))
			dpt = dpt.Substring("DPST-".Length);
		else if (dpt.StartsWith("DPT"))
			dpt = dpt.Substring("DPT".Length);
		dpt = dpt.Trim().Split(' ')[0];
		var parts = dpt
			.Split('.', '_', '-')
			.Take(2)
			.ToArray();
		if (!int.TryParse(parts[0], out var type))
			return false;
		var subType = -1;
		// A missing second part leaves subType at -1, but a present non-numeric one fails the
		// whole parse.
		if (parts.Length >= 2 && !int.TryParse(parts[1], out subType))
			return false;
		value = new DatapointTypeId(type, subType);
		return true;
	}

	public int Type => _type;

	public int SubType => _subtype;

	public override string ToString()
	{
		// A negative subtype prints as "x", so "DPT-9" becomes "9.x".
		if (_subtype < 0) return $"{_type}.x";
		return $"{_type}.{_subtype}";
	}

	public bool Equals(DatapointTypeId? other)
	{
		if (other is null) return false;
		if (ReferenceEquals(this, other)) return true;
		return _type == other._type && _subtype == other._subtype;
	}

	public override bool Equals(object? obj)
	{
		if (obj is null) return false;
		if (ReferenceEquals(this, obj)) return true;
		if (obj.GetType() != this.GetType()) return false;
		return Equals((DatapointTypeId) obj);
	}

	public override int GetHashCode()
	{
		return (_type * 397) ^ _subtype;
	}

	public static bool operator ==(DatapointTypeId? left, DatapointTypeId? right)
	{
		return Equals(left, right);
	}

	public static bool operator !=(DatapointTypeId? left, DatapointTypeId? right)
	{
		return !Equals(left, right);
	}

	public int CompareTo(DatapointTypeId? other)
	{
		if (other is null) return 1;
		var res = Type.CompareTo(other.Type);
		if (res == 0)
			res = SubType.CompareTo(other.SubType);
		return res;
	}

	public int CompareTo(object? obj)
	{
		return CompareTo(obj as DatapointTypeId);
	}
}
