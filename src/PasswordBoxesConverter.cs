using System;
using System.Globalization;
using System.Windows.Data;

namespace IPDU_Config_Tool
{
    #region PasswordBoxesConverter
    /// <summary>
    /// Hands a submit command the PasswordBoxes of a MultiBinding as one object[], in binding
    /// order, so the view model reads the passwords from the boxes at submit time.
    /// </summary>
    public class PasswordBoxesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    #endregion
}
