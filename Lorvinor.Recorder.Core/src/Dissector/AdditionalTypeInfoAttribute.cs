/*
 * Marks a method or property with the maximum length of its value, where the default -1 is used
 * when no length is given.
 */
using System;

namespace Lorvinor.Recorder.Core.Dissector;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class AdditionalTypeInfoAttribute : Attribute
{
	public AdditionalTypeInfoAttribute(int maxLength = -1)
	{
		MaxLength = maxLength;
	}

	public int MaxLength { get; }
}
