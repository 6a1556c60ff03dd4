/*
 * Attributes and helpers that let the Xceed property grid show names, descriptions, categories and
 * enum values as localized resource text. Display names and descriptions are looked up once, when
 * the attribute is constructed, while categories are resolved lazily by the CategoryAttribute
 * base. Enum members map to resource keys of the form "EnumName_" + enum type name + "_" + member
 * name. The converter and the items source both use that key form, so the text the grid lists for
 * an enum matches the text it converts to and from.
 */
namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using Lorvinor.Recorder.RecorderUI.Properties;
	using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

	[AttributeUsage(AttributeTargets.All)]
	internal class LocalizedDescriptionAttribute : DescriptionAttribute
	{
		/// <summary>
		/// Returns null when the key has no resource, and DescriptionAttribute then holds null.
		/// </summary>
		private static string Localize(string key)
		{
			return Resources.ResourceManager.GetString(key, Resources.Culture);
		}

		public LocalizedDescriptionAttribute(string key)
			: base(Localize(key))
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
	internal class LocalizedDisplayNameAttribute : DisplayNameAttribute
	{
		/// <summary>
		/// Same lookup as the description attribute; a missing key yields a null display name.
		/// </summary>
		private static string Localize(string key)
		{
			return Resources.ResourceManager.GetString(key, Resources.Culture);
		}

		public LocalizedDisplayNameAttribute(string key)
			: base(Localize(key))
		{
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	internal class LocalizedCategoryAttribute : CategoryAttribute
	{
		/// <summary>
		/// The key itself is stored as the category and is only translated when the category is
		/// first read.
		/// </summary>
		public LocalizedCategoryAttribute(string key)
			: base(key)
		{
		}

		protected override string GetLocalizedString(string value)
		{
			// Called by the CategoryAttribute base when Category is first read; Category still
			// returns the raw key at that point, so the key is what gets looked up, and a null
			// result leaves the key as the category text.
			return Resources.ResourceManager.GetString(Category, Resources.Culture);
		}
	}

	public class LocalizedEnumConverter : EnumConverter
	{
		private readonly Type _enumType;

		public LocalizedEnumConverter(Type type)
			: base(type)
		{
			_enumType = type;
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
		{
			return destType == typeof(string);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
		{
			// GetName returns null for a value that is not a single defined member, which skips
			// the lookup and falls through to ToString.
			var name = Enum.GetName(_enumType, value);
			if (name != null)
			{
				// For member X of enum E the key is "EnumName_E_X"; a missing resource also falls
				// back to the member's plain name.
				var result = Resources.ResourceManager.GetString("EnumName_" + _enumType.Name + "_" + name);
				if (result != null)
				{
					return result;
				}
			}
			return value.ToString();
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
		{
			return srcType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Find the entry in the resource file
			foreach (var name in Enum.GetNames(_enumType))
			{
				if (Resources.ResourceManager.GetString("EnumName_" + _enumType.Name + "_" + name) == (string) value)
				{
					return Enum.Parse(_enumType, name);
				}
			}
			// Input that matches no localized text is parsed as a member name; Enum.Parse throws
			// ArgumentException when it is not one.
			return Enum.Parse(_enumType, (string) value);
		}
	}

	public class LocalizedEnumItemsSource<T> : IItemsSource
	{
		/// <summary>
		/// Builds the grid's drop-down list: each value of T paired with its localized text, or its
		/// member name when no resource exists.
		/// </summary>
		public ItemCollection GetValues()
		{
			var collection = new ItemCollection();
			foreach (var value in Enum.GetValues(typeof(T)))
			{
				var name = Enum.GetName(typeof(T), value);
				if (name != null)
				{
					var text = Resources.ResourceManager.GetString("EnumName_" + typeof(T).Name + "_" + name);
					if (text != null)
					{
						name = text;
					}
				}
				collection.Add(value, name);
			}
			return collection;
		}
	}
}
