// A stand-in for the Xfinium.Pdf library (see Pdf.cs): fonts, colours, pens, brushes and images.
using System.IO;
using SkiaSharp;

namespace Xfinium.Pdf.Graphics
{
  public enum PdfGraphicAlign
  {
    Near,
    Center,
    Far
  }

  public enum PdfStringHorizontalAlign
  {
    Left,
    Center,
    Justified
  }

  public enum PdfStandardFontFace
  {
    Symbol,
    ZapfDingbats
  }

  public readonly record struct PdfSize(double Width, double Height);

  public readonly record struct PdfRectangle(double Left, double Top, double Width, double Height);

  public class PdfRgbColor
  {
    private PdfRgbColor(byte r, byte g, byte b)
    {
      Color = new SKColor(r, g, b);
    }

    internal SKColor Color { get; }

    public static PdfRgbColor Black => new PdfRgbColor(0, 0, 0);
    public static PdfRgbColor Silver => new PdfRgbColor(192, 192, 192);
    public static PdfRgbColor LightGray => new PdfRgbColor(211, 211, 211);
    public static PdfRgbColor DarkGray => new PdfRgbColor(169, 169, 169);
    public static PdfRgbColor Green => new PdfRgbColor(0, 128, 0);
    public static PdfRgbColor Red => new PdfRgbColor(255, 0, 0);
  }

  /// <summary>A fill colour; black unless given.</summary>
  public class PdfBrush
  {
    public PdfBrush() : this(PdfRgbColor.Black)
    {
    }

    public PdfBrush(PdfRgbColor color)
    {
      Color = color;
    }

    internal PdfRgbColor Color { get; }

    internal void Fill(SKCanvas canvas, double x, double y, double width, double height)
    {
      using (var paint = new SKPaint { Color = Color.Color })
        canvas.DrawRect((float)x, (float)y, (float)width, (float)height, paint);
    }
  }

  public class PdfPen
  {
    public PdfPen(PdfRgbColor color, double width)
    {
      Color = color;
      Width = width;
    }

    internal PdfRgbColor Color { get; }

    internal double Width { get; }
  }

  public abstract class PdfFont
  {
    public double Size { get; set; }

    internal abstract SKFont ToSKFont();

    /// <summary>The characters to draw for the codes written in this font.</summary>
    internal virtual string Map(string text) => text;
  }

  /// <summary>A TrueType font read from a stream when it is made; bold and italic are simulated.</summary>
  public class PdfUnicodeTrueTypeFont : PdfFont
  {
    private readonly SKTypeface _typeface;

    public PdfUnicodeTrueTypeFont(Stream stream, double size, bool embed)
    {
      using (var buffer = new MemoryStream())
      {
        stream.CopyTo(buffer);
        _typeface = SKTypeface.FromData(SKData.CreateCopy(buffer.ToArray()));
      }
      Size = size;
    }

    public PdfUnicodeTrueTypeFont(PdfUnicodeTrueTypeFont font, double size)
    {
      _typeface = font._typeface;
      Size = size;
    }

    public PdfUnicodeTrueTypeFont(PdfUnicodeTrueTypeFont font) : this(font, font.Size)
    {
    }

    public bool Bold { get; set; }

    public bool Italic { get; set; }

    internal override SKFont ToSKFont()
    {
      return new SKFont(_typeface, (float)Size) { Embolden = Bold, SkewX = Italic ? -0.25f : 0 };
    }
  }

  /// <summary>
  /// The standard Symbol and ZapfDingbats fonts: the codes written in them are drawn as those
  /// fonts' glyphs, with a system typeface that has them.
  /// </summary>
  public class PdfStandardFont : PdfFont
  {
    private readonly PdfStandardFontFace _face;

    public PdfStandardFont(PdfStandardFontFace face, double size)
    {
      _face = face;
      Size = size;
    }

    internal override string Map(string text)
    {
      return _face == PdfStandardFontFace.Symbol
        ? text.Replace('³', '≥').Replace('£', '≤')
        : text.Replace('3', '✔').Replace('5', '✘');
    }

    internal override SKFont ToSKFont()
    {
      var glyph = _face == PdfStandardFontFace.Symbol ? '≥' : '✔';
      return new SKFont(SKFontManager.Default.MatchCharacter(glyph) ?? SKTypeface.Default, (float)Size);
    }
  }

  /// <summary>A PNG image, decoded when it is made.</summary>
  public class PdfPngImage
  {
    public PdfPngImage(Stream stream)
    {
      Image = SKImage.FromEncodedData(stream);
    }

    internal SKImage Image { get; }

    public double LogicalWidth => Image.Width;

    public double LogicalHeight => Image.Height;
  }
}

namespace Xfinium.Pdf.Graphics.Text
{
  public static class PdfTextEngine
  {
    /// <summary>The width of the text in the font, and the font's line height.</summary>
    public static PdfSize MeasureString(string text, PdfFont font)
    {
      using (var skFont = font.ToSKFont())
        return new PdfSize(skFont.MeasureText(font.Map(text)), skFont.Spacing);
    }
  }
}
