/*
 * WPF value converters for bindings: bool negation, string to visibility, a step threshold, and
 * enum-to-bool and enum-to-visibility by string comparison. InverseBooleanConverter and
 * EnumToBoolConverter convert back. The others throw NotSupportedException, so they only suit
 * one-way bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SubiektGTTools.Infrastructure.Converters;

/// <summary>Odwrotność bool.</summary>
public class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Null or any non-bool value gives true, the same as false would. ConvertBack likewise gives
    /// false for a non-bool.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not bool b || !b;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
}

/// <summary>String null/empty → Collapsed, else Visible.</summary>
public class StringNullOrEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Whitespace-only text also collapses, and so does any non-string value, since the cast then
    /// yields null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// CurrentStep >= parseInt(parameter) → true.
/// </summary>
public class KrokOsiagnietyConverter : IValueConverter
{
    /// <summary>
    /// An unparseable or null parameter gives false. For example, value 2 with parameter "1" gives
    /// true, and value 0 with "1" gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int stepIndex
           && int.TryParse(parameter?.ToString(), out var threshold)
           && stepIndex >= threshold;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Enum == parameter → true/false (dla RadioButton).</summary>
public class EnumToBoolConverter : IValueConverter
{
    /// <summary>
    /// Compares text forms, so the enum value's name has to equal the parameter text exactly.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value?.ToString() == parameter?.ToString();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true && parameter is string s ? Enum.Parse(targetType, s) : Binding.DoNothing;
}

/// <summary>
/// CurrentStep in parameter → Visible, else Collapsed.
/// Parameter: jedna lub kilka wartości oddzielonych znakiem |.
/// </summary>
public class EnumToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var aktualny = value?.ToString();
        // For example, parameter "A|B" with a value whose text is "B" gives Visible. Matching is
        // exact and case-sensitive, and a null parameter gives an empty list and Collapsed.
        var cele = parameter?.ToString()?.Split('|') ?? [];
        return aktualny != null && cele.Contains(aktualny) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
