using System.Linq;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// Returns true when the license in value meets the tier named in parameter, compared
    /// case-insensitively; unknown tiers or null inputs give false.
    /// </summary>
    public class VersionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            string licenseType = value.ToString().ToLower();
            string versionFeature = parameter.ToString().ToLower();

            // A list such as "ultra|stand|lite" names several editions: a licence shows the feature
            // when its name starts with one of them or its tier admits one of them.
            if (versionFeature.Contains('|'))
                return versionFeature.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(f => licenseType.StartsWith(f) ||
                    Convert(value, targetType, f == "stand" ? "standard" : f, culture) is true);

            // Hierarchical feature access: higher tiers include all lower tier features
            // 'ultra' or 'enterprise' parameter = show only for ultra/enterprise
            if (versionFeature == "ultra" || versionFeature == "enterprise")
            {
                // Ultra and enterprise are treated as one top tier, so either parameter admits
                // both licenses.
                return licenseType == "ultra" || licenseType == "enterprise";
            }
            else if (versionFeature == "pro")
            {
                return licenseType == "ultra" || licenseType == "enterprise" || licenseType == "pro";
            }
            else if (versionFeature == "standard")
            {
                return licenseType == "ultra" || licenseType == "enterprise" || licenseType == "pro" || licenseType == "standard";
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Avalonia.AvaloniaProperty.UnsetValue;
        }
    }
}
