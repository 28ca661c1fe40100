/*
 * Looks up a string resource by key. When a WPF Application exists it uses that application's
 * resources; otherwise it loads ScoutPlus.xaml as a ResourceDictionary, so code running without an
 * Application still gets the text.
 */
using System;
using System.Windows;

namespace Scout
{
    public static class ScoutResource
    {
        public static string GetResourceString(string value)
        {
            string text = null;
            if (Application.Current != null)
            {
                // FindResource throws when the key is not found, while the dictionary indexer in
                // the other branch returns null instead.
                text = (string)Application.Current.FindResource(value);
            }
            else
            {
                var uri = new Uri("ScoutPlus.xaml", UriKind.Relative);
                ResourceDictionary resourceDictionary = Application.LoadComponent(uri) as ResourceDictionary;
                text = (string)resourceDictionary[value];
            }
            return text;
        }
    }
}
