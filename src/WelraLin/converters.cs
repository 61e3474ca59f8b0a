/*
 * Holds one-way value converters for page bindings. Each one first checks CalveVik.led.TOSTR of
 * the bound value and treats "" as no value, giving null, false or an empty string. Otherwise it
 * gives an embedded image, true, a two-decimal number or a day-first date. ConvertBack throws in
 * every one, so they serve only bindings that read from the source.
 */
using System;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms;

namespace WelraLin
{
    // SIMGE kodu (G_M090_48) -> gömülü resim WelraLin.images.G_M090_48.png
    public class EmbeddedImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string KOD = CalveVik.led.TOSTR(value);
            if (KOD == "") return null;
            // The resource is looked up in the assembly that holds App, so the images must be
            // embedded there under the WelraLin.images prefix with a .png ending.
            return ImageSource.FromResource("WelraLin.images." + KOD + ".png", typeof(App).GetTypeInfo().Assembly);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class StringNullOrEmptyBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return CalveVik.led.TOSTR(value) != "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class DoubleToN2Converter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (CalveVik.led.TOSTR(value) == "") return "";
            // N2 formats with the current culture, not the culture argument: 1234.5 gives 1,234.50
            // under en-US and 1.234,50 under tr-TR.
            return CalveVik.led.TODOUBLE(value).ToString("N2");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class DateToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (CalveVik.led.TOSTR(value) == "") return "";
            // Day and month are padded to two digits, so the fifth day of March gives 05.03
            // followed by the year; the time of day is dropped.
            return CalveVik.led.TODATETIME(value).ToString("dd.MM.yyyy");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class DateTimeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (CalveVik.led.TOSTR(value) == "") return "";
            // HH is the 24-hour clock, so a quarter past two in the afternoon shows as 14:15:00.
            return CalveVik.led.TODATETIME(value).ToString("dd.MM.yyyy HH:mm:ss");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
