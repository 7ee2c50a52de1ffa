// A stand-in for the Xfinium.Pdf library (see Pdf.cs): flow tables and their cells.
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;

namespace Xfinium.Pdf.FlowDocument
{
  public class PdfFlowTableColumn
  {
    /// <summary>The width in points, or the column's share of the table; NaN takes an equal share.</summary>
    public double Width { get; set; } = double.NaN;

    public bool WidthIsRelativeToTable { get; set; } = true;
  }

  public class PdfFlowTableRow
  {
    public List<PdfFlowTableCell> Cells { get; } = new List<PdfFlowTableCell>();

    public double MinHeight { get; set; }

    public PdfBrush Background { get; set; }
  }

  public class PdfFlowTableRowCollection : List<PdfFlowTableRow>
  {
    private readonly PdfFlowTableContent _table;

    internal PdfFlowTableRowCollection(PdfFlowTableContent table)
    {
      _table = table;
    }

    /// <summary>Adds a row of string cells, one a column, holding the values' text; the table's DefaultCell serves them.</summary>
    public PdfFlowTableRow AddRowWithCells(params object[] values)
    {
      var row = new PdfFlowTableRow();
      for (var i = 0; i < _table.Columns.Count; i++)
        row.Cells.Add(new PdfFlowTableStringCell(values.ElementAtOrDefault(i)?.ToString()));
      Add(row);
      return row;
    }
  }

  public class PdfFlowTableContent : PdfFlowContent
  {
    public PdfFlowTableContent(int columnCount) : this(Enumerable.Range(0, columnCount).Select(i => new PdfFlowTableColumn()).ToArray())
    {
    }

    public PdfFlowTableContent(PdfFlowTableColumn[] columns)
    {
      Columns = new List<PdfFlowTableColumn>(columns);
      Rows = new PdfFlowTableRowCollection(this);
      HeaderRows = new PdfFlowTableRowCollection(this);
    }

    public List<PdfFlowTableColumn> Columns { get; }

    public PdfFlowTableRowCollection Rows { get; }

    /// <summary>Rows drawn first and again atop each page the table goes on to.</summary>
    public PdfFlowTableRowCollection HeaderRows { get; }

    /// <summary>Serves the cells with the settings they do not set themselves.</summary>
    public PdfFlowTableCell DefaultCell { get; } = new PdfFlowTableStringCell();

    public double MinRowHeight { get; set; }

    public PdfFlowContentMargins OuterMargins { get; set; }

    /// <summary>The pen of the cells' grid; none when null.</summary>
    public PdfPen Border { get; set; }

    public PdfBrush Background { get; set; }

    public double GetContentHeight(double width)
    {
      return Layout(width).Sum(s => s.Height);
    }

    internal override List<PdfFlowSlice> Layout(double width)
    {
      return Layout(OuterMargins, width, w =>
      {
        var widths = ColumnWidths(w);
        return HeaderRows.Select(r => LayoutRow(r, widths, true)).Concat(Rows.Select(r => LayoutRow(r, widths, false))).ToList();
      });
    }

    /// <summary>
    /// Absolute columns keep their width; relative ones share the rest in proportion, a column
    /// with no width set taking the mean share of the others.
    /// </summary>
    private double[] ColumnWidths(double width)
    {
      bool Relative(PdfFlowTableColumn c) => c.WidthIsRelativeToTable || double.IsNaN(c.Width);
      var set = Columns.Where(c => Relative(c) && !double.IsNaN(c.Width)).Select(c => c.Width).ToList();
      var share = set.Count > 0 ? set.Average() : 1;
      var weights = Columns.Select(c => !Relative(c) ? 0 : double.IsNaN(c.Width) ? share : c.Width).ToArray();
      var rest = width - Columns.Where(c => !Relative(c)).Sum(c => c.Width);
      return Columns.Select((c, i) => Relative(c) ? rest * weights[i] / weights.Sum() : c.Width).ToArray();
    }

    /// <summary>A row as tall as its tallest cell, at least its MinHeight and the table's MinRowHeight; cells beyond the columns are left out.</summary>
    private PdfFlowSlice LayoutRow(PdfFlowTableRow row, double[] widths, bool header)
    {
      var cells = row.Cells.Take(widths.Length).Select((cell, i) => (Cell: cell, Layout: cell.Layout(widths[i], DefaultCell))).ToList();
      var height = cells.Select(c => c.Layout.Height).Append(row.MinHeight).Append(MinRowHeight).Max();
      return new PdfFlowSlice(height, (canvas, x, y) =>
      {
        Background?.Fill(canvas, x, y, widths.Sum(), height);
        row.Background?.Fill(canvas, x, y, widths.Sum(), height);
        using (var border = Border == null ? null : new SKPaint { Color = Border.Color.Color, StrokeWidth = (float)Border.Width, Style = SKPaintStyle.Stroke, IsAntialias = true })
        {
          var left = x;
          for (var i = 0; i < widths.Length; i++)
          {
            if (i < cells.Count)
            {
              cells[i].Cell.Background?.Fill(canvas, left, y, widths[i], height);
              cells[i].Layout.Draw(canvas, left, y, height);
            }
            if (border != null)
              canvas.DrawRect((float)left, (float)y, (float)widths[i], (float)height, border);
            left += widths[i];
          }
        }
      }, header);
    }
  }

  public abstract class PdfFlowTableCell
  {
    public PdfGraphicAlign? HorizontalAlign { get; set; }

    public PdfGraphicAlign? VerticalAlign { get; set; }

    public PdfBrush Background { get; set; }

    public PdfFlowContentMargins InnerMargins { get; set; }

    /// <summary>
    /// Lays the cell out in its width: its height, and how to draw it at (x, y) in a row of the
    /// given height, aligned both ways.
    /// </summary>
    internal (double Height, Action<SKCanvas, double, double, double> Draw) Layout(double width, PdfFlowTableCell defaults)
    {
      var m = InnerMargins ?? new PdfFlowContentMargins();
      var horizontal = (int)(HorizontalAlign ?? defaults.HorizontalAlign ?? PdfGraphicAlign.Near) / 2.0;
      var vertical = (int)(VerticalAlign ?? defaults.VerticalAlign ?? PdfGraphicAlign.Near) / 2.0;
      var content = LayoutContent(width - m.Left - m.Right, horizontal, defaults);
      var height = content.Height + m.Top + m.Bottom;
      return (height, (canvas, x, y, rowHeight) => content.Draw(canvas, x + m.Left, y + m.Top + (rowHeight - height) * vertical));
    }

    internal abstract (double Height, Action<SKCanvas, double, double> Draw) LayoutContent(double width, double align, PdfFlowTableCell defaults);
  }

  public enum PdfFlowTableStringCellOverflowMode
  {
    /// <summary>The text is laid out as it is.</summary>
    None,
    /// <summary>A one-line text wider than the cell is drawn smaller until it fits.</summary>
    ReduceFontSize
  }

  public class PdfFlowTableStringCell : PdfFlowTableCell
  {
    public PdfFlowTableStringCell()
    {
    }

    public PdfFlowTableStringCell(string content)
    {
      Content = content;
    }

    public string Content { get; set; }

    public PdfFont Font { get; set; }

    public bool Multiline { get; set; }

    public bool ForceLongWordsWrap { get; set; }

    public PdfFlowTableStringCellOverflowMode? OverflowMode { get; set; }

    internal override (double Height, Action<SKCanvas, double, double> Draw) LayoutContent(double width, double align, PdfFlowTableCell defaults)
    {
      if (string.IsNullOrEmpty(Content))
        return (0, (canvas, x, y) => { });

      var standard = defaults as PdfFlowTableStringCell;
      var font = Font ?? standard.Font;
      var text = font.Map(Content);
      var skFont = font.ToSKFont();
      var textWidth = skFont.MeasureText(text);
      if ((OverflowMode ?? standard.OverflowMode) == PdfFlowTableStringCellOverflowMode.ReduceFontSize && !Multiline && textWidth > width)
        skFont.Size = (float)(skFont.Size * width / textWidth);

      var lines = PdfTextLine.Layout(new List<PdfTextRun> { new PdfTextRun(text, skFont, SKColors.Black) }, width, 0, Multiline, ForceLongWordsWrap, 0);
      return (lines.Sum(l => l.Height), (canvas, x, y) =>
      {
        foreach (var line in lines)
        {
          line.Draw(canvas, x, y, width, align, false);
          y += line.Height;
        }
      });
    }
  }

  public class PdfFlowTableImageCell : PdfFlowTableCell
  {
    private readonly PdfPngImage _image;

    public PdfFlowTableImageCell(PdfPngImage image)
    {
      _image = image;
    }

    public double ImageWidth { get; set; }

    public double ImageHeight { get; set; }

    internal override (double Height, Action<SKCanvas, double, double> Draw) LayoutContent(double width, double align, PdfFlowTableCell defaults)
    {
      return (ImageHeight, (canvas, x, y) => PdfFlowImageContent.DrawImage(canvas, _image, x, y, width, ImageWidth, ImageHeight, align));
    }
  }

  /// <summary>A cell holding a stack of flow contents.</summary>
  public class PdfFlowTableCompositeCell : PdfFlowTableCell
  {
    public List<PdfFlowContent> Content { get; } = new List<PdfFlowContent>();

    internal override (double Height, Action<SKCanvas, double, double> Draw) LayoutContent(double width, double align, PdfFlowTableCell defaults)
    {
      var slices = Content.SelectMany(c => c.Layout(width)).ToList();
      return (slices.Sum(s => s.Height), (canvas, x, y) =>
      {
        foreach (var slice in slices)
        {
          slice.Draw?.Invoke(canvas, x, y);
          y += slice.Height;
        }
      });
    }
  }
}
