/*
 * Reads localized strings from application resources and switches the UI language. The requested
 * culture's merged dictionary is moved to the end of the list, or en-US if the requested one is
 * missing, so its keys take precedence. The thread's culture is then set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using SolmeRo.Log;

namespace SolmeRo
{
	public static class Lang
	{
		public static string GetDynamicString(string Key)
		{
			string converted = string.Empty;
			if(Key != null)
			{
				try
				{
					// FindResource throws when a key is missing. The catch turns that into an
					// empty string, which is also returned for a null key.
					converted = System.Windows.Application.Current.FindResource(Key).ToString();
				}
				catch
				{
				}
			}
			return converted;
		}

		public static void LoadLanguage(string culture)
		{
			if (culture == null)
				return;

			var dictionaryList = new List<ResourceDictionary>();
			foreach (ResourceDictionary dictionary in System.Windows.Application.Current.Resources.MergedDictionaries)
			{
				dictionaryList.Add(dictionary);
			}
			string requestedCulture = string.Format("/Lang/Lang.{0}.xaml", culture);
			// A match needs the exact source string, for example "/Lang/Lang.de-DE.xaml" for
			// "de-DE".
			var resourceDictionary =
			dictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));

			if (resourceDictionary == null)
			{
				requestedCulture = @"/Lang/Lang.en-US.xaml";
				resourceDictionary =
				dictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
			}
			if (resourceDictionary != null)
			{
				// Removing and re-adding puts the dictionary last. WPF resolves duplicate keys
				// from the last merged dictionary, so its strings win.
				System.Windows.Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
				System.Windows.Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
			}

			// The requested culture is applied even when the en-US dictionary was used instead. An
			// unknown culture name throws here.
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
			System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
		}
	}
}
