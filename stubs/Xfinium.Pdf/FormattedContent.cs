// A stand-in for the Xfinium.Pdf library (see Pdf.cs): formatted text and its line layout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using Xfinium.Pdf.FlowDocument;

namespace Xfinium.Pdf.Graphics.FormattedContent
{
  public class PdfFormattedContent
  {
    public PdfFormattedContent()
    {
    }

    public PdfFormattedContent(string text)
    {
      Paragraphs.Add(new PdfFormattedParagraph(text, null));
    }

    public List<PdfFormattedParagraph> Paragraphs { get; } = new List<PdfFormattedParagraph>();

    internal string Text => string.Concat(Paragraphs.SelectMany(p => p.Blocks.OfType<PdfFormattedTextBlock>()).Select(b => b.Text));

    /// <summary>Lays the paragraphs out in the width: one part for each line and each spacing.</summary>
    internal List<PdfFlowSlice> Layout(double width)
    {
      var parts = new List<PdfFlowSlice>();
      foreach (var paragraph in Paragraphs)
      {
        parts.Add(new PdfFlowSlice(paragraph.SpacingBefore, null));
        var runs = paragraph.Blocks.OfType<PdfFormattedTextBlock>()
          .Select(b => new PdfTextRun(b.Font.Map(b.Text), b.Font.ToSKFont(), (b.TextColor ?? new PdfBrush()).Color.Color)).ToList();
        var indent = double.IsNaN(paragraph.FirstLineIndent) ? 0 : paragraph.FirstLineIndent;
        var align = paragraph.HorizontalAlign == PdfStringHorizontalAlign.Center ? 0.5 : 0;
        var justify = paragraph.HorizontalAlign == PdfStringHorizontalAlign.Justified;
        foreach (var line in PdfTextLine.Layout(runs, width, indent, true, true, paragraph.LineSpacing))
          parts.Add(new PdfFlowSlice(line.Height, (canvas, x, y) => line.Draw(canvas, x, y, width, align, justify && !line.Last)));
        parts.Add(new PdfFlowSlice(paragraph.SpacingAfter, null));
      }
      return parts;
    }
  }

  public class PdfFormattedParagraph
  {
    public PdfFormattedParagraph(string text, PdfFont font)
    {
      Blocks.Add(new PdfFormattedTextBlock(text, font));
    }

    public List<PdfFormattedBlock> Blocks { get; } = new List<PdfFormattedBlock>();

    /// <summary>The line height; 0 takes the font's own.</summary>
    public double LineSpacing { get; set; }

    public PdfStringHorizontalAlign HorizontalAlign { get; set; }

    public double FirstLineIndent { get; set; } = double.NaN;

    public double SpacingBefore { get; set; }

    public double SpacingAfter { get; set; }
  }

  public abstract class PdfFormattedBlock
  {
  }

  public class PdfFormattedTextBlock : PdfFormattedBlock
  {
    public PdfFormattedTextBlock(string text) : this(text, null)
    {
    }

    public PdfFormattedTextBlock(string text, PdfFont font)
    {
      Text = text;
      Font = font;
    }

    public string Text { get; set; }

    public PdfFont Font { get; set; }

    /// <summary>The text's colour; black when null.</summary>
    public PdfBrush TextColor { get; set; }
  }

  /// <summary>A piece of text in one font and colour, at its place in a line.</summary>
  internal sealed class PdfTextRun
  {
    public PdfTextRun(string text, SKFont font, SKColor color)
    {
      Text = text;
      Font = font;
      Color = color;
    }

    public string Text;
    public SKFont Font;
    public SKColor Color;
    public double X;
  }

  /// <summary>One line of laid out text.</summary>
  internal sealed class PdfTextLine
  {
    private static readonly Regex Tokens = new Regex(@"\n|[^\s]+[^\S\n]*|[^\S\n]+");

    private readonly List<PdfTextRun> _runs = new List<PdfTextRun>();
    private double _width, _ascent, _descent;

    public double Height { get; private set; }

    /// <summary>The paragraph's last line, or one ended by a line feed: it is not justified.</summary>
    public bool Last { get; private set; }

    /// <summary>
    /// Breaks the runs into lines of the width: words wrap when <paramref name="wrap"/> is set,
    /// a word wider than the line breaks when <paramref name="breakWords"/> is set too, and a line
    /// feed always ends a line. There is at least one line, so empty text takes one line too.
    /// </summary>
    public static List<PdfTextLine> Layout(List<PdfTextRun> runs, double width, double firstIndent, bool wrap, bool breakWords, double lineSpacing)
    {
      var lines = new List<PdfTextLine>();
      var line = new PdfTextLine();
      var x = firstIndent;
      var font = runs.FirstOrDefault()?.Font;

      void Finish(bool last)
      {
        line.Close(font, lineSpacing, last);
        lines.Add(line);
        line = new PdfTextLine();
        x = 0;
      }

      foreach (var run in runs)
      {
        font = run.Font;
        foreach (Match match in Tokens.Matches(run.Text))
        {
          var token = match.Value;
          if (token == "\n")
          {
            Finish(true);
            continue;
          }

          if (wrap && line._runs.Count > 0 && x + run.Font.MeasureText(token.TrimEnd()) > width)
          {
            Finish(false);
            if (token.Trim().Length == 0)
              continue;
          }

          while (wrap && breakWords && token.Length > 1 && x + run.Font.MeasureText(token.TrimEnd()) > width)
          {
            var fits = 1;
            while (fits < token.Length && x + run.Font.MeasureText(token.Substring(0, fits + 1)) <= width)
              fits++;
            line._runs.Add(new PdfTextRun(token.Substring(0, fits), run.Font, run.Color) { X = x });
            token = token.Substring(fits);
            Finish(false);
          }

          line._runs.Add(new PdfTextRun(token, run.Font, run.Color) { X = x });
          x += run.Font.MeasureText(token);
        }
      }

      Finish(true);
      return lines;
    }

    private void Close(SKFont font, double lineSpacing, bool last)
    {
      Last = last;
      var fonts = _runs.Count > 0 ? _runs.Select(r => r.Font).ToList() : new List<SKFont> { font };
      _ascent = fonts.Max(f => -f.Metrics.Ascent);
      _descent = fonts.Max(f => f.Metrics.Descent);
      Height = lineSpacing > 0 ? lineSpacing : fonts.Max(f => f.Spacing);
      var lastRun = _runs.LastOrDefault();
      _width = lastRun == null ? 0 : lastRun.X + lastRun.Font.MeasureText(lastRun.Text.TrimEnd());
    }

    /// <summary>
    /// Draws the line in the box whose top left is (x, y): moved right by align (0 left, 0.5
    /// centred, 1 right) of the free width, or with the free width spread over its spaces.
    /// </summary>
    public void Draw(SKCanvas canvas, double x, double y, double width, double align, bool justify)
    {
      var baseline = y + (Height - _ascent - _descent) / 2 + _ascent;
      var gaps = _runs.Take(_runs.Count - 1).Count(r => r.Text.Length > r.Text.TrimEnd().Length);
      var free = width - _width;
      justify = justify && free > 0;
      var shift = justify ? 0 : free * align;
      var gap = 0;
      foreach (var run in _runs)
      {
        using (var paint = new SKPaint { Color = run.Color, IsAntialias = true })
          canvas.DrawText(run.Text, (float)(x + run.X + shift + (justify && gaps > 0 ? free * gap / gaps : 0)), (float)baseline, run.Font, paint);
        if (run.Text.Length > run.Text.TrimEnd().Length)
          gap++;
      }
    }
  }
}
