using System.Globalization;
using System.Text.RegularExpressions;

namespace Copier.Core.Capture;

/// <summary>Recognises text that is, as a whole, one colour: #RGB, #RGBA, #RRGGBB, #RRGGBBAA, rgb() or rgba().</summary>
public static partial class ColorClassifier
{
    public static bool TryClassify(string? text, out ColorMeta? meta)
    {
        meta = null;
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t) || t.Length > 64)
            return false;

        var hex = Hex().Match(t);
        if (hex.Success)
        {
            var digits = hex.Groups[1].Value.ToUpperInvariant();
            if (digits.Length is 3 or 4)
                digits = string.Concat(digits.Select(c => new string(c, 2)));
            meta = new ColorMeta(t, "#" + digits);
            return true;
        }

        var rgb = Rgb().Match(t);
        if (!rgb.Success)
            return false;
        var hasAlpha = rgb.Groups[1].Value.Length > 0;
        var hasAlphaValue = rgb.Groups[5].Success;
        if (hasAlpha != hasAlphaValue)
            return false;

        var channels = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (!int.TryParse(rgb.Groups[i + 2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out channels[i]) || channels[i] > 255)
                return false;
        }

        var normalized = $"#{channels[0]:X2}{channels[1]:X2}{channels[2]:X2}";
        if (hasAlphaValue)
        {
            if (!double.TryParse(rgb.Groups[5].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var alpha) || alpha > 1)
                return false;
            normalized += ((int)Math.Round(alpha * 255)).ToString("X2", CultureInfo.InvariantCulture);
        }

        meta = new ColorMeta(t, normalized);
        return true;
    }

    [GeneratedRegex(@"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex Hex();

    [GeneratedRegex(@"^rgb(a?)\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(?:,\s*(\d*\.?\d+)\s*)?\)$", RegexOptions.IgnoreCase)]
    private static partial Regex Rgb();
}
