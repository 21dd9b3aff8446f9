using Avalonia.Media;
using Avalonia.Controls.Documents;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go
{
  // A Brush holds a Paint: a SolidPaint, a LinearGradientPaint, or a RadialGradientPaint
  [TypeConverter(typeof(BrushTypeConverter))]
  [JsonConverter(typeof(BrushJsonConverter))]
  public struct Brush
  {
    /// <summary>
    /// Makes a <see cref="Brush"/>.
    /// </summary>
    /// <param name="color">The brush color is a string in the format `#RGB`, `#RRGGBB`, `#RGBA`, `#RRGGBBAA`, or any valid CSS color.</param>
    public Brush(string color)
    {
      // The validity check runs only in debug mode and only reports. A null color is allowed and
      // gives a null Paint.
      if (Diagram.Debug && color != null) // don't require color argument
      {
        if (!Brush.IsValidColor(color))
          Trace.Error("Color \"" + color + "\" is not a valid color string for Brush constructor");
      }
      Paint = SolidPaint.Create(color);
    }

    /// <summary>
    /// Makes a <see cref="Brush"/>.
    /// </summary>
    /// <param name="paint">The Paint to use.</param>
    public Brush(Paint? paint)
    {
      // SolidPaint.Create(null) returns null, so a null paint leaves Paint null too.
      Paint = paint ?? SolidPaint.Create(null);
    }

    /// <summary>
    /// Makes a <see cref="Brush"/> as a GradientBrush (Linear or Radial).
    /// </summary>
    /// <param name="painttype">A <see cref="Paint"/> type, either "linear" or "radial".</param>
    /// <param name="stops">An array of arrays where the first element is a relative location to draw the first color and the second element is the color to use.</param>
    public Brush(string painttype, (float frac, string color)[] stops)
    {
      // Matching ignores case, so "Linear" and "RADIAL" also work; any other name throws.
      switch (painttype.ToLowerInvariant())
      {
        case "linear": Paint = new LinearGradientPaint(stops); break;
        case "radial": Paint = new RadialGradientPaint(stops); break;
        default: throw Trace.Error(new InvalidOperationException("invalid Paint type for this shorthand gradient constructor"));
      }
    }

    // these are readonly so that "mutating" properties return new Brushes
    public Paint Paint { get; }

    // override string, object, and hash code

    public override string ToString()
    {
      var s = "Brush(";
      // A null Paint matches neither branch and prints as "Brush()".
      if (Paint is SolidPaint solidP)
      {
        s += solidP.Color;
      }
      else if (Paint is GradientPaint gradP)
      {
        if (Paint is LinearGradientPaint) s += "Linear ";
        else if (Paint is RadialGradientPaint) s += "Radial ";
        else s += "(unknown) ";
        s += gradP.Start.ToString() + " " + gradP.End.ToString();
        if (gradP.ColorStops != null)
        {
          foreach (var kvp in gradP.ColorStops)
          {
            // Keys use the current culture, so this text is for display and may differ from the
            // JSON form.
            s += " " + kvp.Key.ToString() + ":" + kvp.Value;
          }
        }
      }
      s += ")";
      return s;
    }

    // answer a random color given a range, inclusive

    /// <summary>
    /// Answer a random color given a range, inclusive.
    /// </summary>
    /// <param name="min">The lower limit (included in range) of random numbers used to produce the random Brush color, between 0 and 255.</param>
    /// <param name="max">The upper limit (included in range) of random numbers used to produce the random Brush color, between 0 and 255, but no less than min.</param>
    /// <returns></returns>
    public static string RandomColor(int min = 128, int max = 255)
    {
      // Range checks run only in debug mode; otherwise min and max reach Colors unchecked.
      if (Diagram.Debug)
      {
        if (min < 0 || min > 255)
          Trace.RangeError(min, "0 <= min <= 255", "Brush.RandomColor:min");
        if (max < min || max > 255)
          Trace.RangeError(max, "min <= max <= 255", "Brush.RandomColor:max");
      }
      return Colors.RandomColor(min, max);
    }

    /// <summary>
    /// Determines whether a color is a valid CSS color string.
    /// </summary>
    /// <param name="color"></param>
    /// <returns>A valid CSS color string can be like `"orange"`, `"red"`, `"#000"`, `"#000f"`, `"#007bff"`, `"#007bffff"`, `"rgb(0,127,255)"`, `"rgb(0% 50% 100%)"`, `"rgba(0,127,255,1)"`, `"hsl(90,100%,50%)"`, `"hsl(120deg,100%,50%)"`, `"hsl(90 100% 50 / 1)"`, `"hwb(120deg 0% 50%)"`, `"hwb(120 0% 50% / 1)"`, `"lab(54.29% 80.81 69.89)"`, `"lab(54.29% 80.81 69.89 / 1)"`, `"lch(54.29% 106.83 139.12)"`, `"lch(54.29% 106.83 139.12 / 1)"`, `"oklab(59.686% 0.1009 0.1192)"`, `"oklab(59.686% 0.1009 0.1192 / 1)"`, `"oklch(59.686% 0.15619 49.8307)"`, `"oklch(59.686% 0.15619 49.8307 / 1)"`.
    /// By the way, `"white"` has value `"#FFFFFF"`.
    /// <para>
    /// This method is rather lenient on its determination.
    /// It is intended for documentation purposes rather than guaranteeing that valid CSS colors will be rendered.
    /// </para>
    /// <para>
    /// When the Avalonia Graphics kit supports <c>lab()</c>, <c>lch()</c>, <c>oklab()</c>, and <c>oklch()</c> color specifications,
    /// many more of the defined <a href="https://developer.mozilla.org/en-US/docs/Web/CSS/color_value" target="_blank">CSS colors</a> will be acceptable.
    /// Once those are acceptable, this method may no longer return the correct result.
    /// </para>
    /// <para>
    /// If you want to definitively determine whether a candidate string is a valid CSS color value,
    /// you can use a <a href="https://developer.mozilla.org/en-US/docs/Web/API/HTMLCanvasElement/getContext" target="_blank">CanvasRenderingContext2D</a>
    /// and test whether the "invalid" color restored into its <a href="https://developer.mozilla.org/en-US/docs/Web/API/CanvasRenderingContext2D/fillStyle" target="_blank">fillStyle</a>
    /// remained with the default "<code>#000000</code>".
    /// </para>
    /// </returns>
    public static bool IsValidColor(string color)
    {
      return Colors.IsValidColor(color);
    }

    /// <summary>
    /// Get a lightened version of the current color as a string.
    /// </summary>
    /// <param name="color">color to be lightened, as a string</param>
    /// <returns></returns>
    public static object? Lighten(object color)
    {
      // The cast throws for a non-string argument, while null passes through as a null string.
      return Colors.Lighten((string)color);
    }

    /// <summary>
    /// Get a lightened version of the current color as a string.
    /// </summary>
    /// <param name="color"></param>
    /// <param name="fraction"></param>
    /// <param name="mode"></param>
    /// <returns></returns>
    public static string? Lighten(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      return Colors.Lighten(color, fraction, mode);
    }

    /// <summary>
    /// Get a brighter version of the color in this brush.
    /// </summary>
    /// <param name="fraction">Defaults to 0.2, which results in lightening, but no change in hue.</param>
    /// <param name="mode">Defaults to <see cref="ColorSpace.Lab"/>, which is the best color space to use.</param>
    /// <returns></returns>
    public Brush Lighten(double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      // Builds a new Brush and leaves this one unchanged; a null Paint throws here.
      return new Brush(Paint.Lighten(fraction, mode));
    }

    /// <summary>
    /// Get a darkened version of the current color as a string.
    /// </summary>
    /// <param name="color">color to be darkened, as a string</param>
    /// <returns></returns>
    public static object? Darken(object color)
    {
      return Colors.Darken((string)color);
    }

    /// <summary>
    /// Get a darkened version of the current color as a string.
    /// </summary>
    /// <param name="color"></param>
    /// <param name="fraction"></param>
    /// <param name="mode"></param>
    /// <returns></returns>
    public static string? Darken(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      return Colors.Darken(color, fraction, mode);
    }

    /// <summary>
    /// Get a less bright version of the color in this brush.
    /// </summary>
    /// <param name="fraction">Defaults to 0.2, which results in darkening, but no change in hue.</param>
    /// <param name="mode">Defaults to <see cref="ColorSpace.Lab"/>, which is the best color space to use.</param>
    /// <returns></returns>
    public Brush Darken(double fraction = 0.2, ColorSpace mode = ColorSpace.Lab)
    {
      return new Brush(Paint.Darken(fraction, mode));
    }

    /// <summary>
    /// Mix two colors, answering the mixed color as a string.
    /// </summary>
    /// <param name="color1"></param>
    /// <param name="color2"></param>
    /// <param name="fraction"></param>
    /// <returns></returns>
    public static string Mix(string color1, string color2, double fraction = 0.5)
    {
      return Colors.Mix(color1, color2, fraction);
    }

    /// <summary>
    /// Determines whether the brightness of the generalized or blended color in this Brush is greater than 130.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Values between 130 and 160 depend on the color to determine if a color compensation value for
    /// the test is needed. For more information about this color software solution, see the
    /// <a class="ext" href="https://www.w3.org/TR/AERT/#color-contrast">World Wide Web Consortium
    /// Graphic Design: Color Contrast Definition</a>.
    /// </para>
    /// </remarks>
    /// <returns></returns>
    public bool IsDark()
    {
      if (Paint is SolidPaint solidP)
      {
        return Colors.IsDark(solidP.Color);
      }
      else if (Paint is GradientPaint gradP && gradP.ColorStops != null)
      {
        System.Collections.Immutable.ImmutableDictionary<float, string> d = gradP.ColorStops;
        if (gradP is RadialGradientPaint)
        {
          // A radial gradient is judged only by the color of its lowest-positioned stop.
          var kvp = d.OrderBy(kvp => kvp.Key).First();
          return Colors.IsDark(kvp.Value);
        }
        // A stop exactly at 0.5 is used as the middle color without mixing.
        if (d.ContainsKey(0.5f))
        {
          return Colors.IsDark(d[0.5f]);
        }
        else if (d.Count == 2)
        {
          var kvps = d.ToArray();
          // With exactly two stops and none at 0.5, their colors are mixed at 0.5 wherever the
          // stops sit.
          return Colors.IsDark(Colors.Mix(kvps[0].Value, kvps[1].Value, 0.5));
        }
        else
        {
          float from = -1;
          float to = -1;
          float distFrom = 1;
          float distTo = 1;
          // Keeps two stop positions chosen by distance from 0.5. The first stop fills "to", and
          // later ones replace whichever slot the comparisons select, so the dictionary's
          // enumeration order affects which stops are kept.
          foreach (var kvp in d)
          {
            var stopPos = kvp.Key;
            var dist = Math.Abs(0.5f - stopPos);
            if (distFrom > distTo && dist < distFrom)
            {
              from = stopPos;
              distFrom = dist;
            }
            else if (distTo <= distFrom && dist < distTo)
            {
              to = stopPos;
              distTo = dist;
            }
          }
          if (from < 0) return to >= 0 && Colors.IsDark(d[to]);
          if (from > to)
          {
            var f = from;
            from = to;
            to = f;
            f = distFrom;
            distFrom = distTo;
            distTo = f;
          }
          var delta = to - from;
          // The weight is 1 - distTo / delta. For stops at 0.25 and 0.75, distTo is 0.25 and delta
          // is 0.5, giving 0.5.
          var bgd = Colors.Mix(d[from], d[to], 1 - (distTo / delta));
          return Colors.IsDark(bgd);
        }
      }
      // Reached when Paint is null, as for default(Brush) or a brush made from a null color, or
      // when a gradient has no ColorStops.
      return false;
    }

    /// <summary>
    /// Determines whether the brightness of the color is greater than 130.
    /// </summary>
    /// <remarks>
    /// Values between 130 and 160 depend on the color to determine if a color compensation value for
    /// the test is needed. For more information about this color software solution, see the
    /// <a class="ext" href="https://www.w3.org/TR/AERT/#color-contrast">World Wide Web Consortium Graphic
    /// Design: Color Contrast Definition</a>.
    /// </remarks>
    /// <param name="color"></param>
    /// <returns></returns>
    public static bool IsDark(string color)
    {
      return Colors.IsDark(color);
    }

    // define some implicit conversion operators so that applications can pass Brush arguments ...

    public static implicit operator Brush(string? c)
    {
      // A null string yields _Null, and _Null is itself initialized through this operator while it
      // still holds its default value, so _Null equals default(Brush) and its Paint is null.
      if (c != null)
        return new Brush(c);
      else
        return _Null;
    }

    // the default constructor is useless since Brush is a value type, so just call _Null
    private static readonly Brush _Null = (Brush)(string?)null;

    // define == and != in case applications really want to know if two Brushes are equivalent
    public static bool operator ==(Brush left, Brush right)
    {
      // Two brushes without a Paint are equal. Otherwise the left Paint's Equals decides, so solid
      // brushes compare by exact color string and "red" differs from "#FF0000".
      if (left.Paint == null) return right.Paint == null;
      return left.Paint.Equals(right.Paint);
    }
    public static bool operator !=(Brush left, Brush right)
    {
      return !(left == right);
    }

    public override bool Equals(object? obj)
    {
      if (obj is Brush b)
      {
        return this == b;
      }
      return false;
    }
    public override int GetHashCode()
    {
      // Equal Paints give equal hashes, keeping this consistent with ==; a null Paint contributes
      // 0.
      var hashCode = -1799645504;
      hashCode = hashCode * -1521134295 + (Paint?.GetHashCode() ?? 0);
      hashCode = hashCode * -1521134295 + EqualityComparer<Paint?>.Default.GetHashCode(Paint);
      return hashCode;
    }

  }

  // This TypeConverter enables many GoJS API properties defined as Brush (or array of Brush) to be specified in XAML/JSON as strings (or array of strings).
  internal class BrushTypeConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
      if (sourceType == typeof(string)) return true;
      return false;
    }

    // Convert from common source types to Brush.
    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
    {
      if ((!(value is string)) && value != null) Trace.Error("Can't convert to Brush");
      // A null value gives a brush whose Paint is null.
      return new Brush(value as string);
    }
  }

  // BrushJsonConverter converts Brush objects to/from JSON.
  // This derived Converter class defines an override for both reading and writing.
  internal class BrushJsonConverter : JsonConverter<Brush>
  {
    public override Brush Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
      // Brush is serialized as an Object
      if (reader.TokenType != JsonTokenType.StartObject) Trace.Error("Invalid Brush JSON");
      // Spots are read and written through whatever Spot converter the options supply, so their
      // JSON format is defined in one place.
      var spotConverter = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));
      // With no Type the object reads as a solid brush, and with no Color that brush is black.
      var paintType = "SolidPaint"; // default Paint
      var color = "black"; // default SolidPaint color
      // for linear and radial gradientpaints:
      Spot start = Spot.None;
      Spot end = Spot.None;
      // for radial-only gradientpaints:
      var startr = 0.0;
      // NaN and 0 match the radii RadialGradientPaint uses when none are given, and Write omits
      // exactly those values.
      var endr = double.NaN;
      Dictionary<float, string>? stops = null;
      // read the entire brush object
      while (reader.Read())
      {
        if (reader.TokenType == JsonTokenType.EndObject) break;
        if (reader.TokenType != JsonTokenType.PropertyName) Trace.Error("Invalid Brush JSON");
        var propertyName = reader.GetString();
        // Moves the reader from the property name onto its value.
        reader.Read();
        switch (propertyName)
        {
          case "Type":
            // Spots already read keep their values and missing ones get this paint type's
            // defaults. A Start or End that comes after Type overwrites the default, so property
            // order does not matter.
            paintType = reader.GetString()!;
            // defaults if no start and/or end is defined
            if (paintType == "LinearGradientPaint")
            {
              start = start == Spot.None ? Spot.Top : start;
              end = end == Spot.None ? Spot.Bottom : end;
            }
            else if (paintType == "RadialGradientPaint")
            {
              start = start == Spot.None ? Spot.Center : start;
              end = end == Spot.None ? Spot.Center : end;
            }
            break;
          case "Color":
            color = reader.GetString()!;
            break;
          case "Start":
            start = spotConverter.Read(ref reader, typeof(Spot), options);
            break;
          case "End":
            end = spotConverter.Read(ref reader, typeof(Spot), options);
            break;
          case "StartRadius":
            startr = reader.GetDouble();
            break;
          case "EndRadius":
            // EndRadius is accepted as a number or as an invariant-culture numeric string; any
            // other token leaves it NaN.
            if (reader.TokenType == JsonTokenType.Number)
            {
              endr = reader.GetDouble();
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
              endr = double.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
            }
            break;
          case "ColorStops":
            if (reader.TokenType != JsonTokenType.StartObject) Trace.Error("Invalid Brush JSON");
            stops = new Dictionary<float, string>();
            while (reader.Read())
            {
              if (reader.TokenType == JsonTokenType.EndObject) break;
              // Stop keys arrive as property names and are parsed with the invariant culture to
              // match Write.
              var k = float.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
              reader.Read();
              var v = reader.GetString()!;
              // A repeated key keeps the last color read.
              stops[k] = v;
            }
            break;
          case "Class": break; // ignore, because we already know what class this is
          default: Trace.Error("Invalid Brush JSON"); break;
        }
      }
      // finally, construct the appropriate brush
      if (paintType == "SolidPaint")
      {
        return new Brush(color);
      }
      else if (paintType == "LinearGradientPaint")
      {
        return new Brush(new LinearGradientPaint(stops!, start, end));
      }
      else if (paintType == "RadialGradientPaint")
      {
        return new Brush(new RadialGradientPaint(stops!, start, end, startr, endr));
      }
      // The JSON null that Write emits for a brush without a Paint reads back as default(Brush),
      // whose Paint is null; any other Type is invalid.
      if (paintType != null) Trace.Error("Invalid Brush JSON");
      return default;
    }

    // Writes a Brush as a JSON object.
    public override void Write(Utf8JsonWriter writer, Brush value, JsonSerializerOptions options)
    {
      // Brushes are serialized as an Object:
      var paint = value.Paint;
      writer.WriteStartObject();
      // Always "Brush", since a struct's runtime type is its own; Read skips this property.
      writer.WriteString("Class", value.GetType().Name);
      if (paint == null)
      {
        writer.WriteNull("Type");
      }
      else
      {
        // These names are the ones Read matches: SolidPaint, LinearGradientPaint and
        // RadialGradientPaint.
        writer.WriteString("Type", paint.GetType().Name); // Paint type
        if (paint is SolidPaint solidP)
        {
          writer.WriteString("Color", solidP.Color);
        }
        else if (paint is GradientPaint gradP)
        {
          var spotConverter = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));
          writer.WritePropertyName("Start");
          spotConverter.Write(writer, gradP.Start, options);
          writer.WritePropertyName("End");
          spotConverter.Write(writer, gradP.End, options);
          if (paint is RadialGradientPaint radP)
          {
            // Zero is Read's default StartRadius, so omitting it round-trips.
            if (radP.StartRadius != 0) writer.WriteNumber("StartRadius", radP.StartRadius);
            // NaN marks an unset end radius. It is left out because Utf8JsonWriter refuses
            // non-finite numbers, and Read restores a missing EndRadius to NaN.
            if (!double.IsNaN(radP.EndRadius)) writer.WriteNumber("EndRadius", radP.EndRadius);
          }
          if (gradP.ColorStops != null)
          {
            writer.WritePropertyName("ColorStops");
            writer.WriteStartObject();
            foreach (var kvp in gradP.ColorStops)
            {
              // The invariant culture keeps "." as the decimal point, so Read's invariant
              // float.Parse gets the same key back.
              writer.WriteString(kvp.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), kvp.Value);
            }
            writer.WriteEndObject();
          }
        }
      }
      writer.WriteEndObject();
    }
  }

}
