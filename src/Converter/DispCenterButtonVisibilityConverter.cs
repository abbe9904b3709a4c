/*
 * Shows one center button: the bound value's text is compared with the converter parameter, so
 * Install with parameter "Install" gives Visible. A null value or a non-string parameter gives
 * Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galvenex.Bootstrapper.UX.Converter
{
    /// <summary>
    /// DispCenterButtonsの値がConverterParameterのボタン名と一致する時だけ表示する
    /// </summary>
    public class DispCenterButtonVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value != null && value.ToString() == parameter as string) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
