/*
 * Supports highlighting text that contains a search term. SearchTerm is an inherited attached
 * property, so a value set on a container reaches every element below it. SearchTermConverter
 * takes the element text and the term and returns a bool suited to the IsMatch attached property.
 */
using System;
using System.Globalization; 
using System.Windows; 
using System.Windows.Data;

namespace Scout
{
    public static class SearchOperations
    {
        /// <summary>
        /// Inherits lets a single value set high in the tree apply to all descendants.
        /// </summary>
        public static readonly DependencyProperty SearchTermProperty =
            DependencyProperty.RegisterAttached("SearchTerm", typeof(string), typeof(SearchOperations),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty IsMatchProperty =
            DependencyProperty.RegisterAttached("IsMatch", typeof(bool), typeof(SearchOperations),
                new UIPropertyMetadata(false));

        public static string GetSearchTerm(DependencyObject obj)
        {
            return (string)obj.GetValue(SearchTermProperty);
        }

        public static void SetSearchTerm(DependencyObject obj, string value)
        {
            obj.SetValue(SearchTermProperty, value);
        }

        public static bool GetIsMatch(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsMatchProperty);
        }

        public static void SetIsMatch(DependencyObject obj, bool value)
        {
            obj.SetValue(IsMatchProperty, value);
        }
    }

    public class SearchTermConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Expected order: values[0] is the text to test, values[1] the search term.
            var s = values[1] as string;
            if (values[0] != null && !string.IsNullOrEmpty(s))
            {
                // Only an exact string value is compared; any other type yields false.
                if (values[0].GetType() == "string".GetType())
                {
                    var stringValue = (string)values[0];
                    // Case-insensitive substring test: "Network Adapter" with term "adapt"
                    // compares "NETWORK ADAPTER" to "ADAPT" and returns true.
                    return stringValue.ToUpper(CultureInfo.InvariantCulture).Contains(s.ToUpper(CultureInfo.InvariantCulture));
                }
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The conversion is one-way.
            throw new NotSupportedException();
        }
    }
}
