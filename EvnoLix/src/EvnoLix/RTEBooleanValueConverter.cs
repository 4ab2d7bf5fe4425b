/*
 * Lets designers and configuration read and show RTEBooleanValue as text, offering Default, True
 * and False as the choices of a list.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace EvnoLix
{
	/// <summary>
	/// Converts RTEBooleanValue to and from its text ("Default", "True", "False").
	/// </summary>
	public class RTEBooleanValueConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Parsing the text is left to RTEBooleanValue.ConvertFrom; other source types go to
			// the base converter.
			if (value is string) return RTEBooleanValue.ConvertFrom((string)value);
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is RTEBooleanValue) return value.ToString();
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// The standard values are not marked exclusive, so other text can still be typed and
			// goes through ConvertFrom.
			return new StandardValuesCollection(new RTEBooleanValue[] { RTEBooleanValue.Default, RTEBooleanValue.True, RTEBooleanValue.False });
		}
	}
}
