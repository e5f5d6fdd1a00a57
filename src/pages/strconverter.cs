/*
 * Value converters for one-way WPF bindings. The first turns a bool into an ok or error status
 * image, and the other two turn numeric codes into localized status text. ConvertBack throws in
 * all three converters. The code converters give the not-available text for null or empty input,
 * and for anything else they first parse the value's text as an int.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using SolmeRo;

namespace SolmeRo.pages
{
    class OnlineImageConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool val = false;

            try
            {
                // Null or any non-bool value makes the cast throw, and the error image is used.
                val = (bool)value;
            }
            catch
            {
                val = false;
            }

            // The relative URIs resolve against the application's own resources.
            return new BitmapImage(new Uri(val ? "/srcImg/statues_ok.png" : "/srcImg/statues_error.png", UriKind.Relative));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

    }


    class RegStateConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (value == null || value.ToString().Equals(""))
                return Lang.GetDynamicString("strNotAvailable");

            // Text that is not an integer, such as "abc", makes int.Parse throw. Only null or
            // empty input gets the not-available text.
            int val = int.Parse(value.ToString());

            // The order matters: -1 and -60 are matched before the general negative case. For
            // example, -60 gives the timeout text, -5 the system error, 150 trying, and 404 the
            // failed text followed by 404. Values 201 to 399 fall through to the unknown error.
            if (val == 0)
                return Lang.GetDynamicString("strInactive");
            else if (val == -1)
                return Lang.GetDynamicString("strBadServer");
            else if (-60 == val)
                return Lang.GetDynamicString("strTimeOut");
            else if (0 > val)
                return Lang.GetDynamicString("strSysError");
            else if (1 == val)
                return Lang.GetDynamicString("strWaitStun");
            else if (1 < val && 99 >= val)
                return Lang.GetDynamicString("strStarting");
            else if (100 <= val && 200 > val)
                return Lang.GetDynamicString("strTrying");
            else if (200 == val)
                return Lang.GetDynamicString("strRegistered");
            else if (400 <= val)
                return Lang.GetDynamicString("strFailedWith") + val;
            else
                return Lang.GetDynamicString("strUnknownError");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

    }


    class VersionStateConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (value == null || "".Equals(value.ToString()))
                return Lang.GetDynamicString("strNotAvailable");

            int val = int.Parse(value.ToString());

            // Only 0, -1 and 1 have their own text; any other number, such as 2, gives the unknown
            // error.
            if (val == 0)
                return Lang.GetDynamicString("strMatch");
            else if (val == -1)
                return Lang.GetDynamicString("strNotMatch");
            else if (val == 1)
                return Lang.GetDynamicString("strNeedUpgrade");
            else
                return Lang.GetDynamicString("strUnknownError");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

    }

}
