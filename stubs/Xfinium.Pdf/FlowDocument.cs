// A stand-in for the Xfinium.Pdf library (see Pdf.cs): the flow document, which lays its content
// out on pages as it is added and writes the pages with SkiaSharp's PDF backend.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;
using Xfinium.Pdf.LogicalStructure;

namespace Xfinium.Pdf.FlowDocument
{
  public class PdfFlowPageDefaults
  {
    public double Width { get; set; }

    public double Height { get; set; }

    public PdfFlowContentMargins Margins { get; } = new PdfFlowContentMargins();
  }

  public class PdfFlowDocumentDefaults
  {
    public PdfFlowPageDefaults PageDefaults { get; } = new PdfFlowPageDefaults();

    /// <summary>Has no effect in this stand-in.</summary>
    public bool EnableAutomaticTagging { get; set; }
  }

  public abstract class PdfFlowDocumentHeaderFooter
  {
    public List<PdfFlowContent> Content { get; } = new List<PdfFlowContent>();
  }

  /// <summary>Drawn TopMargin below the page's top.</summary>
  public class PdfFlowDocumentHeader : PdfFlowDocumentHeaderFooter
  {
    public double TopMargin { get; set; }
  }

  /// <summary>Drawn BottomMargin above the page's bottom.</summary>
  public class PdfFlowDocumentFooter : PdfFlowDocumentHeaderFooter
  {
    public double BottomMargin { get; set; }
  }

  public class PdfFlowDocumentHeadersFooters
  {
    public PdfFlowDocumentHeader MainHeader { get; set; }

    public PdfFlowDocumentFooter MainFooter { get; set; }
  }

  public enum PdfFlowDocumentTOCContentsPagePosition
  {
    /// <summary>The contents pages follow the document's first page.</summary>
    AfterText
  }

  public class PdfFlowDocumentTOCSettings
  {
    /// <summary>Has no effect in this stand-in.</summary>
    public bool GenerateDocumentOutline { get; set; }

    public bool GenerateContentsPage { get; set; }

    public PdfFlowContent ContentsTitle { get; set; }

    public PdfFont ContentsTextFont { get; set; }

    public PdfBrush ContentsTextColor { get; set; }

    public PdfFlowDocumentTOCContentsPagePosition ContentsPagePosition { get; set; }

    public char ContentsEntryFiller { get; set; }

    /// <summary>The indent for each heading level below 1.</summary>
    public double ContentsHeadingIndent { get; set; }

    /// <summary>Has no effect in this stand-in.</summary>
    public PdfStructureElement ParentStructureElementForTableOfContents { get; set; }
  }

  public class PdfFlowPageCreatedEventArgs : EventArgs
  {
  }

  public class PdfFlowContentDrawEventArgs : EventArgs
  {
    internal PdfFlowContentDrawEventArgs(PdfFlowContent content, PdfRectangle contentBounds, PdfPage page)
    {
      Content = content;
      ContentBounds = contentBounds;
      Page = page;
    }

    public PdfFlowContent Content { get; }

    /// <summary>Where the content starts; Top is measured from the page's top.</summary>
    public PdfRectangle ContentBounds { get; }

    public PdfPage Page { get; }
  }

  public class PdfFlowDocument
  {
    private readonly PdfFlowPageDefaults _page;
    private readonly List<PdfPage> _pages = new List<PdfPage>();
    private readonly List<PdfFlowHeadingContent> _headings = new List<PdfFlowHeadingContent>();
    private PdfPage _currentPage;
    private double _y, _top, _bottom;
    private bool _newPageWanted;
    // Where new pages are put while the contents are made; -1 otherwise: at the end.
    private int _insertAt = -1;

    public PdfFlowDocument(PdfFlowDocumentDefaults defaults)
    {
      _page = defaults.PageDefaults;
    }

    public event EventHandler<PdfFlowPageCreatedEventArgs> PageCreated;

    /// <summary>Fires before each content is placed; a new page started here takes the content.</summary>
    public event EventHandler<PdfFlowContentDrawEventArgs> BeforeContentDraw;

    public PdfFlowDocumentHeadersFooters HeadersFooters { get; } = new PdfFlowDocumentHeadersFooters();

    public PdfDocumentInformation DocumentInformation { get; set; }

    /// <summary>Has no effect in this stand-in.</summary>
    public PdfXmpMetadata XmpMetadata { get; set; }

    /// <summary>Has no effect in this stand-in.</summary>
    public PdfStructureElement ParentStructureElementForContent { get; } = new PdfStructureElement("Document");

    private double BodyWidth => _page.Width - _page.Margins.Left - _page.Margins.Right;

    // The next content starts on a new page unless the current one has nothing on it yet.
    private bool NeedsPage => _currentPage == null || (_newPageWanted && _y > _top);

    public void StartNewPage()
    {
      _newPageWanted = true;
    }

    /// <summary>The body's width, and the height left on the current page (a new page's when the next content starts one).</summary>
    public PdfSize GetAvailableSpace()
    {
      if (NeedsPage)
      {
        var (top, bottom) = Body(Layout(HeadersFooters.MainHeader), Layout(HeadersFooters.MainFooter));
        return new PdfSize(BodyWidth, bottom - top);
      }
      return new PdfSize(BodyWidth, _bottom - _y);
    }

    /// <summary>Lays the content out on the pages at once.</summary>
    public void AddContent(PdfFlowContent content)
    {
      var slices = content.Layout(BodyWidth);
      // The page is made first, so that the bounds are on it.
      var page = CurrentPage();
      BeforeContentDraw?.Invoke(this, new PdfFlowContentDrawEventArgs(content, new PdfRectangle(_page.Margins.Left, _y, BodyWidth, slices.Sum(s => s.Height)), page));
      CurrentPage();

      var heading = content as PdfFlowHeadingContent;
      if (heading != null)
        _headings.Add(heading);

      var repeat = new List<PdfFlowSlice>();
      foreach (var slice in slices)
      {
        if (_y + slice.Height > _bottom && _y > _top)
        {
          NewPage();
          if (!slice.Repeat)
            repeat.ForEach(Put);
        }
        if (heading != null && heading.Page == null && slice.Draw != null)
        {
          // The heading's page and link target are where its first line is.
          heading.Page = _currentPage;
          heading.Destination = "heading" + _headings.Count;
          var point = new SKPoint((float)_page.Margins.Left, (float)_y);
          _currentPage.Operations.Add(canvas => canvas.DrawNamedDestinationAnnotation(point, heading.Destination));
        }
        if (slice.Repeat)
          repeat.Add(slice);
        Put(slice);
      }
    }

    /// <summary>
    /// Makes the contents pages: the title, then a line for each heading with its page number in
    /// the finished document, each a link to its heading. They follow the first page.
    /// </summary>
    public void GenerateTableOfContents(PdfFlowDocumentTOCSettings settings)
    {
      if (!settings.GenerateContentsPage)
        return;

      _insertAt = Math.Min(1, _pages.Count);
      StartNewPage();
      if (settings.ContentsTitle != null)
        AddContent(settings.ContentsTitle);

      var font = settings.ContentsTextFont.ToSKFont();
      var color = (settings.ContentsTextColor ?? new PdfBrush()).Color.Color;
      foreach (var heading in _headings)
      {
        var text = heading.Content.Text;
        var indent = settings.ContentsHeadingIndent * Math.Max(0, heading.Level - 1);
        AddContent(new PdfFlowEntryContent(font.Spacing, (canvas, x, y) =>
        {
          // The page number is read when the pages are written, so it is the finished document's.
          var number = (_pages.IndexOf(heading.Page) + 1).ToString();
          var baseline = (float)(y - font.Metrics.Ascent);
          var numberLeft = x + BodyWidth - font.MeasureText(number);
          var textRight = x + indent + font.MeasureText(text + " ");
          var fillers = Math.Max(0, (int)((numberLeft - textRight) / font.MeasureText(settings.ContentsEntryFiller.ToString())) - 1);
          using (var paint = new SKPaint { Color = color, IsAntialias = true })
          {
            canvas.DrawText(text + " " + new string(settings.ContentsEntryFiller, fillers), (float)(x + indent), baseline, font, paint);
            canvas.DrawText(number, (float)numberLeft, baseline, font, paint);
          }
          canvas.DrawLinkDestinationAnnotation(SKRect.Create((float)x, (float)y, (float)BodyWidth, font.Spacing), heading.Destination);
        }));
      }
      _insertAt = -1;
    }

    /// <summary>Writes the pages in order, with the document information as the PDF's metadata.</summary>
    public void Save(Stream stream)
    {
      var metadata = SKDocumentPdfMetadata.Default;
      metadata.Title = DocumentInformation?.Title;
      metadata.Creator = DocumentInformation?.Creator;
      metadata.Producer = DocumentInformation?.Producer;
      metadata.Keywords = DocumentInformation?.Keywords;
      using (var document = SKDocument.CreatePdf(stream, metadata))
      {
        foreach (var page in _pages)
        {
          var canvas = document.BeginPage((float)page.Width, (float)page.Height);
          page.Operations.ForEach(operation => operation(canvas));
          document.EndPage();
        }
        document.Close();
      }
    }

    private PdfPage CurrentPage()
    {
      if (NeedsPage)
        NewPage();
      _newPageWanted = false;
      return _currentPage;
    }

    /// <summary>Makes a page, fires PageCreated, then draws the header and footer as they are now.</summary>
    private void NewPage()
    {
      _newPageWanted = false;
      _currentPage = new PdfPage(_page.Width, _page.Height);
      _pages.Insert(_insertAt < 0 ? _pages.Count : _insertAt++, _currentPage);
      PageCreated?.Invoke(this, new PdfFlowPageCreatedEventArgs());

      var header = Layout(HeadersFooters.MainHeader);
      var footer = Layout(HeadersFooters.MainFooter);
      (_top, _bottom) = Body(header, footer);
      _y = HeadersFooters.MainHeader?.TopMargin ?? 0;
      header.ForEach(Put);
      _y = _page.Height - (HeadersFooters.MainFooter?.BottomMargin ?? 0) - footer.Sum(s => s.Height);
      footer.ForEach(Put);
      _y = _top;
    }

    private List<PdfFlowSlice> Layout(PdfFlowDocumentHeaderFooter headerFooter)
    {
      return headerFooter == null ? new List<PdfFlowSlice>() : headerFooter.Content.SelectMany(c => c.Layout(BodyWidth)).ToList();
    }

    /// <summary>The body runs between the page margins, clear of the header and the footer.</summary>
    private (double Top, double Bottom) Body(List<PdfFlowSlice> header, List<PdfFlowSlice> footer)
    {
      var top = Math.Max(_page.Margins.Top, (HeadersFooters.MainHeader?.TopMargin ?? 0) + header.Sum(s => s.Height));
      var bottom = Math.Min(_page.Height - _page.Margins.Bottom, _page.Height - (HeadersFooters.MainFooter?.BottomMargin ?? 0) - footer.Sum(s => s.Height));
      return (top, bottom);
    }

    private void Put(PdfFlowSlice slice)
    {
      var x = _page.Margins.Left;
      var y = _y;
      if (slice.Draw != null)
        _currentPage.Operations.Add(canvas => slice.Draw(canvas, x, y));
      _y += slice.Height;
    }

    /// <summary>A one-line entry of the contents.</summary>
    private sealed class PdfFlowEntryContent : PdfFlowContent
    {
      private readonly PdfFlowSlice _slice;

      public PdfFlowEntryContent(double height, Action<SKCanvas, double, double> draw)
      {
        _slice = new PdfFlowSlice(height, draw);
      }

      internal override List<PdfFlowSlice> Layout(double width) => new List<PdfFlowSlice> { _slice };
    }
  }
}
