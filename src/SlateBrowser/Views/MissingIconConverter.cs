/*
 * Returns true only when neither of the first two bound values is a Bitmap.
 */
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace SlateBrowser.Views;

public sealed class MissingIconConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Take(2).All(v => v is not Bitmap);
}
