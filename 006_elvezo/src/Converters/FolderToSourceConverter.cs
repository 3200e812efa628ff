using System.Collections.Generic;
using System;
using System.Linq;
using Avalonia.Data.Converters;
using System.Globalization;
using elvezo.Model.Enum;

namespace elvezo.Converters;

public class FolderToSourceConverter : IMultiValueConverter
{

	/// <summary>
	/// values[0] is the source name and values[1] an optional CloudPackType; fewer than two values
	/// throws.
	/// </summary>
	public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
	{

		// Map the dependencies to their respective properties
		string value = values.ToArray()[0] as string;
		// A value that is not a CloudPackType becomes null and falls through to the source name.
		CloudPackType? TypeOfCloudPack1 = values.ToArray()[1] as CloudPackType?;

		if (TypeOfCloudPack1.HasValue && TypeOfCloudPack1.Value == CloudPackType.CloudPacksPSEPurchase)
		{
			return "PSE Store Purchased Library";
		}
		else if (TypeOfCloudPack1.HasValue && TypeOfCloudPack1.Value == CloudPackType.CloudPacksPSEFree)
		{
			return "CloudPack Free Library";
		}
		else if (TypeOfCloudPack1.HasValue && TypeOfCloudPack1.Value == CloudPackType.CloudPacksPurchased)
		{
			return "CloudPack Purchased Library";
		}
		else
		{
			// Default to the bound source name if other conditions are not met
			return value;
		}
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Initialize all bound properties to null as this converter is one-way
		return null;
	}
}
