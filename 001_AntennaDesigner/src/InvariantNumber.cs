using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace AntennaDesigner;

/// <summary>Two-way converter that keeps a numeric box in invariant culture, so '.' is always the decimal point whatever the system culture.</summary>
public sealed class InvariantNumber : IValueConverter
{
	public static readonly InvariantNumber Instance = new();

	/// <summary>
	/// "R" gives the shortest text that parses back to exactly the same double, so a value shown in
	/// the box and read back in is not changed.
	/// </summary>
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value switch
		{
			double d => d.ToString("R", CultureInfo.InvariantCulture),
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => value?.ToString()
		};

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Every comma becomes a dot, so "1,5" reads as 1.5. Thousands separators are not allowed,
		// so "1,000" reads as 1.
		var text = Clean(value as string);
		var type = Nullable.GetUnderlyingType(targetType) ?? targetType;

		// Text that does not parse, and the NaN or infinity results, return DoNothing. The bound
		// value then keeps its last good value.
		if (type == typeof(double))
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
				? d : BindingOperations.DoNothing;

		// Integer style has no decimal point, so "2.0" is rejected for int and long.
		if (type == typeof(int))
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : BindingOperations.DoNothing;

		if (type == typeof(long))
			return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : BindingOperations.DoNothing;

		// Other target types get the value back unchanged.
		return value;
	}

	/// <summary>A comma is accepted as the decimal point, so '800000,0' is a number.</summary>
	public static bool IsNumber(string? text)
		=> double.TryParse(Clean(text), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d);

	private static string Clean(string? text) => (text ?? "").Trim().Replace(',', '.');
}
