// A stand-in for the Xfinium.Pdf library (see Pdf.cs): the contents of a flow document.
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;

namespace Xfinium.Pdf.FlowDocument
{
  /// <summary>
  /// A horizontal slice of laid out content, drawn at (x, y) of its top left. Pages break between
  /// slices; a repeated slice (a table's header row) is drawn again atop each page the content
  /// goes on to.
  /// </summary>
  internal sealed class PdfFlowSlice
  {
    public PdfFlowSlice(double height, Action<SKCanvas, double, double> draw, bool repeat = false)
    {
      Height = height;
      Draw = draw;
      Repeat = repeat;
    }

    public double Height { get; }

    public Action<SKCanvas, double, double> Draw { get; }

    public bool Repeat { get; }
  }

  public class PdfFlowContentMargins
  {
    public PdfFlowContentMargins()
    {
    }

    public PdfFlowContentMargins(double all) : this(all, all, all, all)
    {
    }

    public PdfFlowContentMargins(double left, double right, double top, double bottom)
    {
      Left = left;
      Right = right;
      Top = top;
      Bottom = bottom;
    }

    public double Left { get; set; }

    public double Right { get; set; }

    public double Top { get; set; }

    public double Bottom { get; set; }
  }

  public abstract class PdfFlowContent
  {
    public object Tag { get; set; }

    /// <summary>Lays the content out in the width, as the slices it is drawn in.</summary>
    internal abstract List<PdfFlowSlice> Layout(double width);

    /// <summary>Lays the content out inside the margins, which are kept clear around it.</summary>
    internal static List<PdfFlowSlice> Layout(PdfFlowContentMargins margins, double width, Func<double, List<PdfFlowSlice>> layout)
    {
      var m = margins ?? new PdfFlowContentMargins();
      var slices = layout(width - m.Left - m.Right)
        .Select(s => new PdfFlowSlice(s.Height, s.Draw == null ? null : (canvas, x, y) => s.Draw(canvas, x + m.Left, y), s.Repeat)).ToList();
      slices.Insert(0, new PdfFlowSlice(m.Top, null));
      slices.Add(new PdfFlowSlice(m.Bottom, null));
      return slices;
    }
  }

  public class PdfFlowTextContent : PdfFlowContent
  {
    internal readonly PdfFormattedContent Content;

    public PdfFlowTextContent(PdfFormattedContent content)
    {
      Content = content;
    }

    public PdfFlowContentMargins InnerMargins { get; set; }

    internal override List<PdfFlowSlice> Layout(double width)
    {
      return Layout(InnerMargins, width, Content.Layout);
    }
  }

  /// <summary>A heading: drawn like text, and kept with its level, text and page for the contents.</summary>
  public class PdfFlowHeadingContent : PdfFlowTextContent
  {
    public PdfFlowHeadingContent(PdfFormattedContent content) : base(content)
    {
    }

    public int Level { get; set; }

    public bool AutoNumber { get; set; }

    internal PdfPage Page;
    internal string Destination;
  }

  public class PdfFlowImageContent : PdfFlowContent
  {
    private readonly PdfPngImage _image;

    public PdfFlowImageContent(PdfPngImage image)
    {
      _image = image;
      ImageWidth = image.LogicalWidth;
      ImageHeight = image.LogicalHeight;
    }

    public double ImageWidth { get; set; }

    public double ImageHeight { get; set; }

    public PdfGraphicAlign HorizontalAlign { get; set; }

    internal override List<PdfFlowSlice> Layout(double width)
    {
      return new List<PdfFlowSlice> { new PdfFlowSlice(ImageHeight, (canvas, x, y) => DrawImage(canvas, _image, x, y, width, ImageWidth, ImageHeight, (int)HorizontalAlign / 2.0)) };
    }

    internal static void DrawImage(SKCanvas canvas, PdfPngImage image, double x, double y, double width, double imageWidth, double imageHeight, double align)
    {
      var left = x + (width - imageWidth) * align;
      using (var paint = new SKPaint { IsAntialias = true })
        canvas.DrawImage(image.Image, SKRect.Create((float)left, (float)y, (float)imageWidth, (float)imageHeight), paint);
    }
  }
}
