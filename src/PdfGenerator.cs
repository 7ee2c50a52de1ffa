/*
 * Renders a deserialized Navigation tree as a tagged PDF flow document of 595 × 842 pt pages,
 * using Xfinium for layout and SkiaSharp to decode pictures. The public overloads deserialize the
 * XML and pass it to CreatePdfDocumentAsync, which resets the per-document fields and calls
 * GenerateDocumentation. GenerateDocumentation loads the fonts and builds the header, footer,
 * title and optional start page. It then walks the root pages through ReadNavpage and
 * ReadElementResult, which hand tables and pictures to AddTable and AddImage, and it optionally
 * adds a table of contents. All methods share _pdfDocument, _navigation and the _fontsUsed array.
 * The two event handlers read the page counters and headline tags that the builders leave behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SkiaSharp;
using ZALVAREN.Documentation.Contracts;
using ZALVAREN.Documentation.Fonts;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.FormattedContent;
using Xfinium.Pdf.FlowDocument;
using Xfinium.Pdf.Graphics.Text;
using Xfinium.Pdf.LogicalStructure;

namespace ZALVAREN.Documentation.Generator
{
  public sealed class PdfGenerator
  {
    /// <summary>
    /// Factors applied to a font size to get a line height; for the 10 pt body font, 1.5 gives 15
    /// pt.
    /// </summary>
    private const double LINE_SPACING_DEFAULT = 1.5;
    private const double LINE_SPACING_HEADLINE = 1.25;

    #region Fields

    private PdfFlowDocument _pdfDocument;
    private PdfUnicodeTrueTypeFont _fontBaseRegular;
    private PdfUnicodeTrueTypeFont _fontBaseBold;
    /// <summary>
    /// Index 0 is the 10 pt regular body font. Indexes 1 to 11 are bold and are indexed directly by
    /// headline level: 16, 14 and 12 pt, then 11 pt from level 4 up, so a headline level must stay
    /// within 1 to 11. Index 3 is also used for picture captions and table captions.
    /// </summary>
    private PdfUnicodeTrueTypeFont[] _fontsUsed;
    private Navigation _navigation;
    /// <summary>
    /// Cached per document and reset to null in CreatePdfDocumentAsync, so CreateHeaderFooter looks
    /// the logo up again for each new document.
    /// </summary>
    private PdfPngImage _vendorImage;
    /// <summary>
    /// Page counter and flags that drive the footer number written by OnPageCreated; _withToc is
    /// set only when the start page is printed, and _nextPageIsToc is set just before the contents
    /// pages are generated.
    /// </summary>
    private int _currentPage;
    private bool _nextPageIsToc;
    private bool _withToc;
    private CultureInfo _cultureInfo;
    /// <summary>
    /// Set from the LanguageId value; it turns on the manual line pre-breaking in
    /// ReadElementResult.
    /// </summary>
    private bool _isJapanese;

    /// <summary>
    /// Page geometry in points; the usable text width is 595 − 70 − 43 = 482 pt, the figure many
    /// column widths below are derived from.
    /// </summary>
    public const double MARGIN_LEFT = 70;
    public const double MARGIN_RIGHT = 43;
    public const double MARGIN_TOP = 43;
    public const double MARGIN_BOTTOM = 70;
    public const double MARGIN_FOOTER_BOTTOM = 15;
    public const double PAGE_WIDTH = 595;
    public const double PAGE_HEIGHT = 842;
    public const string PICTURE_ENCODING__HEX = "hex";
    public const string PICTURE_ENCODING__BASE64 = "base64";
    public const int MAX_PICTURE_WIDTH = 720;
    public const int MAX_PICTURE_HEIGHT = 600;
    public const int PICTURE_RAW_WIDTH = 1024;

    /// <summary>
    /// Values containing one of these need a formatted cell in ReadElementResult;
    /// ReplaceUnsupportedCharacters keeps its own map with the same four keys, so the two lists
    /// must be kept in sync.
    /// </summary>
    private List<string> _unsupportedCharacters = new List<string>() { "≥", "≤", "✔", "✘" };

    #endregion


    #region Constructors

    /// <summary>
    /// The culture is used only to format the backup date on the start page; it defaults to the
    /// current UI culture of the constructing thread.
    /// </summary>
    public PdfGenerator()
    {
      _cultureInfo = CultureInfo.CurrentUICulture;
    } 

    #endregion


    #region Properties

    /// <summary>
    /// Must be called before a Create method to affect that document's date format.
    /// </summary>
    public void SetCultureInfo(CultureInfo culture)
    {
      _cultureInfo = culture;
    }

    #endregion


    #region Public methods

    /// <summary>
    /// The file is opened only for reading its base stream, which stays open until the synchronous
    /// overload has finished generating and saving.
    /// </summary>
    public bool CreatePdfDocument(string xmlFilePath, string destinationPath)
    {
      using (var reader = new StreamReader(xmlFilePath))
      {
        return this.CreatePdfDocument(reader.BaseStream, destinationPath);
      }
    }

    /// <summary>
    /// Deserialization errors are caught here and reported as false, so a malformed XML never
    /// throws to the caller.
    /// </summary>
    public bool CreatePdfDocument(Stream xmlContent, string destinationPath)
    {
      try
      {
        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Navigation));
        var navigation = (Navigation)serializer.Deserialize(xmlContent);

        // Blocking on .Result is workable here because the work runs in Task.Run and the awaits
        // below do not resume on the caller's synchronization context.
        return CreatePdfDocumentAsync(navigation, destinationPath).Result;
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine("Error in data source:\nMessage: " + ex.Message, "Invalid data");
        return false;
      }
    }

    /// <summary>
    /// The caller keeps ownership of both streams; neither is disposed here, and the PDF is written
    /// to pdfStream only when generation succeeds.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> CreatePdfDocument(Stream xmlContent, Stream pdfStream)
    {
      try
      {
        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Navigation));
        var navigation = (Navigation)serializer.Deserialize(xmlContent);

        return await CreatePdfDocumentAsync(navigation, pdfStream).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine("Error in data source:\nMessage: " + ex.Message, "Invalid data");
        return false;
      }
    }

    /// <summary>
    /// A null path yields false without touching the file system; File.Create replaces any existing
    /// file and the stream is closed when generation returns.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> CreatePdfDocumentAsync(Navigation navigation, string destinationPath)
    {
      var result = false;

      try
      {
        if (destinationPath != null)
        {
          using (var pdfStream = File.Create(destinationPath))
          {
            result = await CreatePdfDocumentAsync(navigation, pdfStream).ConfigureAwait(false);
          }
        }
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine("Error in data source:\nMessage: " + ex.Message, "Invalid data");
      }


      return result;
    }


    /// <summary>
    /// Generation runs on a thread pool thread, and the outcome is passed out of the lambda through
    /// the captured result variable, which stays false on any failure.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> CreatePdfDocumentAsync(Navigation navigation, Stream pdfStream)
    {
      var result = false;

      // The instance fields are reset per call and shared, so one generator must not run two
      // documents at the same time.
      await System.Threading.Tasks.Task.Run(() =>
      {
        try
        {
          // Every page gets the same size and margins, and automatic tagging builds the structure
          // tree that the "Sect" element for the contents list is attached to.
          PdfFlowDocumentDefaults pdfDefaults = new PdfFlowDocumentDefaults();
          pdfDefaults.PageDefaults.Width = PAGE_WIDTH;
          pdfDefaults.PageDefaults.Height = PAGE_HEIGHT;
          pdfDefaults.PageDefaults.Margins.Left = MARGIN_LEFT;
          pdfDefaults.PageDefaults.Margins.Top = MARGIN_TOP;
          pdfDefaults.PageDefaults.Margins.Right = MARGIN_RIGHT;
          pdfDefaults.PageDefaults.Margins.Bottom = MARGIN_BOTTOM;
          pdfDefaults.EnableAutomaticTagging = true;

          _pdfDocument = new PdfFlowDocument(pdfDefaults);

          // The handler is attached to the new document before any content exists, so every
          // headline marker table is checked when it is drawn.
          _pdfDocument.BeforeContentDraw += OnBeforeContentDraw;
          
          // These fields carry state from any earlier run on this instance; resetting them makes
          // page numbering and logo loading start fresh.
          _navigation = navigation;
          _vendorImage = null;
          _currentPage = 0;
          _nextPageIsToc = false;
          _withToc = false;

          // With a null stream or navigation nothing is generated and the method returns false
          // without an exception.
          if (pdfStream != null && _navigation != null)
          {
            // GenerateDocumentation logs its own exceptions and rethrows them, so a failed
            // document is not saved and gives false.
            this.GenerateDocumentation(true, null);

            // The document is saved only after all content and the contents pages have been added.
            _pdfDocument.Save(pdfStream);

            result = true;
          }
        }
        catch (Exception ex)
        {
          System.Diagnostics.Trace.WriteLine("Error while generating the PDF: " + ex.Message);
          result = false;
        }
      }).ConfigureAwait(false);

      return result;
    }

    #endregion


    #region Private methods

    /// <summary>
    /// selectedPages holds root-page Name/Text pairs; null means every root page, including the
    /// DeviceData page inserted below.
    /// </summary>
    private void GenerateDocumentation(bool printCover, List<KeyValuePair<string, string>> selectedPages)
    {
      // Either of the two language codes tested here switches on Japanese line breaking; an absent
      // value gives an empty string and leaves it off.
      var languageId = this.GetValue("LanguageId").ToUpperInvariant();
      _isJapanese = (languageId == "1041") || (languageId == "JA");

      // The font streams are disposed at the end of this block, once the base fonts have been
      // built from them; every sized font is derived from one of the two base fonts.
      using (var fontBaseRegularStream = FontProvider.Get(languageId, FontWeight.Normal))
      using (var fontBaseBoldStream = FontProvider.Get(languageId, FontWeight.Bold))
      {
        _fontBaseRegular = new PdfUnicodeTrueTypeFont(fontBaseRegularStream, 16, true);
        _fontBaseBold = new PdfUnicodeTrueTypeFont(fontBaseBoldStream, 16, true);

        // Twelve entries, so headline levels 1 to 11 each have a font; ReadNavpage passes each
        // nesting depth straight through as the index.
        _fontsUsed = new PdfUnicodeTrueTypeFont[]
        {
          new PdfUnicodeTrueTypeFont(_fontBaseRegular, 10), new PdfUnicodeTrueTypeFont(_fontBaseBold, 16), new PdfUnicodeTrueTypeFont(_fontBaseBold, 14), new PdfUnicodeTrueTypeFont(_fontBaseBold, 12), new PdfUnicodeTrueTypeFont(_fontBaseBold, 11),
          new PdfUnicodeTrueTypeFont(_fontBaseBold, 11), new PdfUnicodeTrueTypeFont(_fontBaseBold, 11), new PdfUnicodeTrueTypeFont(_fontBaseBold, 11), new PdfUnicodeTrueTypeFont(_fontBaseBold, 11), new PdfUnicodeTrueTypeFont(_fontBaseBold, 11),
          new PdfUnicodeTrueTypeFont(_fontBaseBold, 11), new PdfUnicodeTrueTypeFont(_fontBaseBold, 11)
        }; 
      }

      _pdfDocument.XmpMetadata = new PdfXmpMetadata();
      // Subscribed here, after the new document exists, so every page created from now on gets its
      // footer number from OnPageCreated.
      _pdfDocument.PageCreated += this.OnPageCreated;


      // Unless HideDeviceDate is "1", a synthetic root page holding all DeviceData items is put
      // first. The Find check keeps a second run over the same Navigation from inserting it twice,
      // because the insertion changes the caller's object.
      if (this.GetValue("HideDeviceDate") != "1")
      {
        // Create a new NavPage at the root-level.
        if (_navigation.Items.Find(page => page.Name == "DeviceData") == null)
        {
          var pageDeviceData = new NavPage() { Name = "DeviceData", Text = this.GetValue("DeviceData") };
          foreach (var deviceData in _navigation.DeviceData)
            pageDeviceData.Items.Add(deviceData);
          _navigation.Items.Insert(0, pageDeviceData);
        }
      }

      // A non-empty Cover value, together with printCover, enables both the start page and the
      // table of contents.
      var blankFirstPage = this.GetValue("Cover");
      // Built after the DeviceData insertion, so the default selection and the start-page contents
      // list include that page.
      if (selectedPages == null)
        selectedPages = _navigation.Items.Select(item => new KeyValuePair<string, string>(item.Name, item.Text)).ToList();

      try
      {
        // The title defaults to the SensorDocumentation text; a non-empty Headline replaces it and
        // brings HeadlineDescription in as the subtitle.
        var subHead = string.Empty;
        var pageText = this.GetValue("Page");
        var subHeading = this.GetValue("Headline");
        var docName = this.GetValue("SensorDocumentation");
        if (!string.IsNullOrEmpty(subHeading))
        {
          subHead = this.GetValue("HeadlineDescription");
          docName = subHeading;
        }


        // The footer table must exist before the first page is created, because OnPageCreated
        // reads MainFooter.Content[0] on every page.
        this.CreateHeaderFooter();
        this.CreateTitle(docName, subHead);

        if (this.GetValue("HideDeviceDate") != "1")
        {
          // The start page appears only when device data is shown and a cover is requested;
          // _withToc follows it, so without a start page there is also no contents list.
          if ((printCover) && (blankFirstPage != ""))
          {
            _withToc = true;

            // One line per selected root page, such as "- Device data" followed by a newline,
            // shown in the Contents row of the start page.
            StringBuilder sbSelectedPages = new StringBuilder();
            foreach (var p in selectedPages)
              sbSelectedPages.AppendLine("- " + p.Value);

            this.CreateStartPage(sbSelectedPages.ToString());
          }
        }

        // Numbers count only the sections actually shown: with root pages A shown, B hidden and C
        // shown, A gets 1 and C gets 2.
        var device_pageNo = 1;
        var showFirst = true;
        foreach (var rootPage in _navigation.Items)
        {
          // Root pages are matched to the selection by Name, the Key of each pair.
          var bshow = false;
          foreach (var page in selectedPages)
          {
            if (page.Key == rootPage.Name)
            {
              bshow = true;
              break;
            }
          }

          // The DeviceData page ignores the selection and is shown only when at least one of its
          // items is visible.
          if (rootPage.Name == "DeviceData")
          {
            bshow = false;
            foreach (var r in rootPage.Items)
            {
              if (r.Visible == true)
              {
                bshow = true;
                break;
              }
            }
          }

          if (bshow)
          {
            // Sections are separated by a blank line in a 15 pt font (10 / 2 × 3), but no spacer
            // goes before the first shown section.
            if (showFirst)
            {
              showFirst = false;
            }
            else
            {
              this.AddEmptyContent(new PdfUnicodeTrueTypeFont(_fontBaseRegular, _fontsUsed[0].Size / 2 * 3)); // Abstandszeile.
            }
            ReadNavpage(rootPage, 1, device_pageNo++);
          }
        }

        // A 10 pt blank line, then the Footnote text justified in the body font; an empty Footnote
        // still adds an empty paragraph.
        this.AddEmptyContent(_fontsUsed[0]); // Abstandszeile.
        this.AddTextContent(this.GetValue("Footnote"), _fontsUsed[0]);
        
        // PDF metadata comes from DeviceData values; missing entries become empty strings through
        // GetValue.
        _pdfDocument.DocumentInformation = new PdfDocumentInformation()
        {
          Creator = this.GetValue("DTM_Collection"),
          Keywords = this.GetValue("PdfInfoKeywords"),
          Producer = this.GetValue("DTMVersionLastSave"),
          Title = this.GetValue("PdfInfoTitle"),
        };


        if (_withToc)
        {
          // A "Sect" structure element is attached so the generated contents pages get their own
          // node in the tag tree.
          var tocElement = new PdfStructureElement("Sect");
          tocElement.Title = this.GetValue("TableOfContent");

          _pdfDocument.ParentStructureElementForContent.AppendChild(tocElement);

          // The contents list is built from the heading contents added by AddHeadlineContent, so
          // only numbered headings up to level 4 appear in it.
          var settings = new PdfFlowDocumentTOCSettings()
          {
            GenerateDocumentOutline = true,
            GenerateContentsPage = true,
            ContentsTextFont = _fontsUsed[0],
            ContentsTextColor = new PdfBrush(PdfRgbColor.Black),
            ContentsPagePosition = PdfFlowDocumentTOCContentsPagePosition.AfterText,
            ContentsEntryFiller = '.',
            ContentsHeadingIndent = 12
          };

          // The contents title is a centered paragraph with 24 pt spacing after, built on the 16
          // pt bold headline font with its size set to 24.
          var tocTitle = new PdfFormattedContent(this.GetValue("TableOfContent"));
          (tocTitle.Paragraphs[0].Blocks[0] as PdfFormattedTextBlock).Font = _fontsUsed[1];
          (tocTitle.Paragraphs[0].Blocks[0] as PdfFormattedTextBlock).Font.Size = 24;
          tocTitle.Paragraphs[0].HorizontalAlign = PdfStringHorizontalAlign.Center;
          tocTitle.Paragraphs[0].SpacingAfter = 24;
          settings.ContentsTitle = new PdfFlowTextContent(tocTitle);
          settings.ParentStructureElementForTableOfContents = tocElement;

          // Must be set before GenerateTableOfContents so OnPageCreated resets the footer
          // numbering for the contents pages.
          _nextPageIsToc = true;
          _pdfDocument.GenerateTableOfContents(settings);
        }
      }
      catch (Exception ex)
      {
        // Logged and rethrown so CreatePdfDocumentAsync skips saving and returns false.
        System.Diagnostics.Trace.WriteLine("ShowDocumentation Exception: " + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// This method reads the created structure and generates pdf content accordingly.
    /// </summary>
    /// <param name="rootPage">The root <see cref="NavPage"/> to be read.</param>
    /// <param name="headLevel">The headline level of the given <see cref="NavPage"/>.</param>
    /// <param name="currentNo">The current number of the <see cref="NavPage"/></param>
    private bool ReadNavpage(NavPage rootPage, int headLevel, int currentNo)
    {
      return ReadNavpage(rootPage, headLevel, -1, "", currentNo);
    }

    /// <summary>
    /// Recursive walk: the headline first, then the page's items, then each child page one level
    /// deeper. Numbers are chained, so the third child of section 2 is "2.3" and its first child
    /// "2.3.1". Always returns true.
    /// </summary>
    private bool ReadNavpage(NavPage rootPage, int headLevel, int tabPos, string parentNo, int currentNo)
    {
      // A page break requested by the node comes before its headline, so the heading starts the
      // new page.
      if (rootPage.AddPageBreak)
      {
        _pdfDocument.StartNewPage();
      }

      // A missing Text falls back to Name, and this is written back into the node.
      if (rootPage.Text == null)
        rootPage.Text = rootPage.Name;
      var linkName = parentNo + currentNo.ToString();
      var text = linkName + " " + rootPage.Text;
      // Below level 3 or with HideHeadlineNumbers set, the number is dropped; since
      // AddHeadlineContent only creates outline headings for text starting with a digit, such
      // headlines are left out of the contents list.
      if ((headLevel > 3) || (this.GetValue("HideHeadlineNumbers") == "1"))
        text = rootPage.Text;

      this.AddHeadlineContent(text, headLevel, rootPage.Underlined);

      // A 5 pt spacer (half the body size) separates the headline from its items, only when there
      // are items.
      if (rootPage.Items.Count > 0)
        this.AddEmptyContent(new PdfUnicodeTrueTypeFont(_fontBaseRegular, _fontsUsed[0].Size / 2)); // Abstandszeile.

      // -1 means not set; a page's own tab position overrides the inherited one and is passed on
      // to all its descendants.
      if (rootPage.TabPosPercent != -1)
        tabPos = rootPage.TabPosPercent;

      foreach (var result in rootPage.Items)
        ReadElementResult(result, tabPos);

      var subPageNumber = 1;
      foreach (var subpage in rootPage.ChildNavPages)
      {
        // Each child section is preceded by a 15 pt blank line, the same spacing used between root
        // sections.
        AddEmptyContent(new PdfUnicodeTrueTypeFont(_fontBaseRegular, _fontsUsed[0].Size / 2 * 3)); // Abstandszeile.
        ReadNavpage(subpage, headLevel + 1, tabPos, linkName + ".", subPageNumber++);
      }

      return true;
    }

    /// <summary>
    /// Invisible elements add nothing. Otherwise the first matching case wins: array data becomes a
    /// table, a picture name becomes an image, and anything else becomes a one-row, four-column
    /// table of spacer, label, marker and value.
    /// </summary>
    private bool ReadElementResult(ElementResult er, int iTabPos)
    {
      if (er.Visible)
      {
        if (er.ArrayElements != null && er.ArrayElements.Count > 0)
        {
          this.AddTable(er);
        }
        else if (!string.IsNullOrEmpty(er.Picture))
        {
          this.AddImage(er.Picture, er.Text, er.Description);
        }
        else
        {
          var flowTable = new PdfFlowTableContent(4);
          // Bottom margin of 10 × 1.5 − 10 = 5 pt, so consecutive rows are spaced like 1.5-line
          // body text.
          flowTable.OuterMargins = new PdfFlowContentMargins(0, 0, 0, _fontsUsed[0].Size * LINE_SPACING_DEFAULT - _fontsUsed[0].Size);
          (flowTable.DefaultCell as PdfFlowTableStringCell).Font = _fontsUsed[0];

          flowTable.Columns[0].WidthIsRelativeToTable = true;
          flowTable.Columns[1].WidthIsRelativeToTable = true;
          flowTable.Columns[2].WidthIsRelativeToTable = true;
          flowTable.Columns[3].WidthIsRelativeToTable = true;


          // Percentages always add up to 100: the default is 2 + 47 + 4 + 47, and with a tab
          // position of 40 it is 2 + 37 + 4 + 57.
          if (iTabPos == -1)      // Feste Tabulatorposition in Prozent
          {
            flowTable.Columns[0].Width = 2;
            flowTable.Columns[1].Width = 47;
            flowTable.Columns[2].Width = 4;
            flowTable.Columns[3].Width = 47;
          }
          else
          {
            flowTable.Columns[0].Width = 2;
            flowTable.Columns[1].Width = iTabPos - 3;
            flowTable.Columns[2].Width = 4;
            flowTable.Columns[3].Width = 97 - iTabPos;
          }

          // Both label and value must be non-empty for the label/value layout; otherwise a message
          // or an empty row is produced.
          if ((er.Text != "") && (er.Value != ""))
          {
            var row1 = new PdfFlowTableRow();
            row1.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

            var text = er.Text;
            if (_isJapanese)
            {
              // The text width between the margins is 482 pt, so a column of 47 % wraps at about
              // 226.5 pt. The Japanese text is pre-broken into lines by measuring the split
              // chunks. Each chunk is appended while the line stays narrower than that width;
              // otherwise the line is closed. A single chunk wider than the column is kept whole.
              var width = flowTable.Columns[1].Width * (PAGE_WIDTH - MARGIN_LEFT - MARGIN_RIGHT) / 100;
              // The first chunk always opens the first line, so a chunk wider than the column
              // still stays on its own line.
              var splitted = LineBreakerJapanese.Split(text).ToArray();
              var lineText = splitted[0];
              var lines = new List<string>();
              for (var j = 1; j < splitted.Length; ++j)
              {
                var sizeText = lineText + splitted[j];
                // Measured with the same 10 pt font the cell uses, so the pre-broken lines match
                // how the cell renders them.
                var lineWidth = PdfTextEngine.MeasureString(sizeText, _fontsUsed[0]).Width;

                if (lineWidth < width)
                {
                  lineText += splitted[j];
                }
                else
                {
                  lines.Add(lineText);
                  lineText = splitted[j];
                }
              }
              lines.Add(lineText);

              text = string.Join("\n", lines);
            }

            // A 20 pt left indent applies when IsIndented is set, and the spacing before and after
            // applies only when its Specified flag is set.
            row1.Cells.Add(new PdfFlowTableStringCell(text) { Font = _fontsUsed[0], InnerMargins = new PdfFlowContentMargins(er.IsIndented ? 20 : 0, 0, er.SpacingBeforeSpecified ? er.SpacingBefore : 0, er.SpacingAfterSpecified ? er.SpacingAfter : 0), Multiline = true, OverflowMode = default(PdfFlowTableStringCellOverflowMode) });
            // The narrow third column shows "*" for an element that is not synchronized and stays
            // empty otherwise.
            row1.Cells.Add(new PdfFlowTableStringCell(er.Synchronized ? "" : "*") { Font = _fontsUsed[0], HorizontalAlign = PdfGraphicAlign.Center });

            // A plain string cell is enough only without a test marker and without characters the
            // base font path maps to other fonts; otherwise a formatted paragraph allows mixing
            // fonts.
            if (string.IsNullOrEmpty(er.TestResult) && !ContainsUnsupportedCharacters(er.Value))
            {
              row1.Cells.Add(new PdfFlowTableStringCell(er.Value) { Font = _fontsUsed[0], Multiline = true, ForceLongWordsWrap = true });
            }
            else
            {
              var formattedContent = new PdfFormattedContent();
              formattedContent.Paragraphs.Add(new PdfFormattedParagraph(er.Value, _fontsUsed[0]));
              this.ReplaceUnsupportedCharacters(formattedContent, _fontsUsed[0]);

              if (!string.IsNullOrEmpty(er.TestResult))
              {
                var paragraphs = formattedContent.Paragraphs;
                if (paragraphs != null)
                {
                  // The marker from GetSpecialCharacter is put in front of the first paragraph,
                  // before any replacement blocks.
                  paragraphs.FirstOrDefault()?.Blocks?.Insert(0, GetSpecialCharacter(er.TestResult, _fontsUsed[0].Size));
                }
              }

              var tableCompositeCell = new PdfFlowTableCompositeCell();
              tableCompositeCell.Content.Add(new PdfFlowTextContent(formattedContent) { InnerMargins = new PdfFlowContentMargins(0, 0, er.SpacingBeforeSpecified ? er.SpacingBefore : 0, er.SpacingAfterSpecified ? er.SpacingAfter : 0) });
              row1.Cells.Add(tableCompositeCell);
            }

            flowTable.Rows.Add(row1);
          }
          else if (er.Message != "")
          {
            flowTable.Columns[0].Width = 2;
            flowTable.Columns[1].Width = 96;
            flowTable.Columns[2].Width = 1;
            flowTable.Columns[3].Width = 1;

            var row2 = new PdfFlowTableRow();

            if (er.Text != "")
            {
              row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
              row2.Cells.Add(new PdfFlowTableStringCell(er.Text) { Font = _fontsUsed[0] });
              row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
              row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
              flowTable.Rows.Add(row2);

              row2 = new PdfFlowTableRow();
            }

            row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

            var text = er.Message;
            if (_isJapanese)
            {
              // Here the wrap width comes from the 96 % column: 96 × 482 / 100 = 462.72 pt.
              var width = flowTable.Columns[1].Width * (PAGE_WIDTH - MARGIN_LEFT - MARGIN_RIGHT) / 100;
              var splitted = LineBreakerJapanese.Split(text).ToArray();
              var lineText = splitted[0];
              var lines = new List<string>();
              for (var j = 1; j < splitted.Length; ++j)
              {
                var sizeText = lineText + splitted[j];
                var lineWidth = PdfTextEngine.MeasureString(sizeText, _fontsUsed[0]).Width;

                if (lineWidth < width)
                {
                  lineText += splitted[j];
                }
                else
                {
                  lines.Add(lineText);
                  lineText = splitted[j];
                }
              }
              lines.Add(lineText);

              text = string.Join("\n", lines);
            }

            // A copy of the body font carries this element's bold and italic flags, so the shared
            // _fontsUsed[0] is not changed.
            row2.Cells.Add(new PdfFlowTableStringCell(text) { InnerMargins = new PdfFlowContentMargins(er.IsIndented ? 20 : 0, 0, er.SpacingBeforeSpecified ? er.SpacingBefore : 0, er.SpacingAfterSpecified ? er.SpacingAfter : 0), Multiline = true, Font = new PdfUnicodeTrueTypeFont(_fontsUsed[0]) { Bold = er.IsBold, Italic = er.IsItalic } });
            row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
            row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

            flowTable.Rows.Add(row2);
          }
          else
          {
            // With neither value nor message, an empty row still takes up one row of vertical
            // space.
            var r = new PdfFlowTableRow();

            r.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
            r.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
            r.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });
            r.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

            flowTable.Rows.Add(r);
          }

          _pdfDocument.AddContent(flowTable);
        }
      }

      return true;
    }

    /// <summary>
    /// Gets the value of an arbitrary meta information item stored under the given name.
    /// </summary>
    /// <param name="name">The name of the meta information.</param>
    /// <returns>The value of the meta information stored under the given name.</returns>
    private string GetValue(string name)
    {
      if (_navigation != null && name != null)
      {
        var deviceDataItem = _navigation.DeviceData.Find(item => item.Name == name);
        if (deviceDataItem != null)
          return deviceDataItem.Value;
      }

      return string.Empty;
    }

    /// <summary>
    /// Gets the display text of an arbitrary meta information item stored under the given name.
    /// </summary>
    /// <param name="name">The name of the meta information.</param>
    /// <returns>The display text of the meta information stored under the given name.</returns>
    private string GetText(string name)
    {
      if (_navigation != null && name != null)
      {
        var deviceDataItem = _navigation.DeviceData.Find(item => item.Name == name);
        if (deviceDataItem != null)
          return deviceDataItem.Text;
      }

      return string.Empty;
    }

    /// <summary>
    /// Creates the title block of the PDF document.
    /// </summary>
    /// <param name="title">The title of the document.</param>
    /// <param name="description">The description of the document.</param>
    private void CreateTitle(string title, string description)
    {
      var titleFont = new PdfUnicodeTrueTypeFont(_fontBaseBold, 22);
      var grayBackground = new PdfBrush(PdfRgbColor.LightGray);

      var flowTable = new PdfFlowTableContent(new PdfFlowTableColumn[] { new PdfFlowTableColumn() });
      flowTable.Background = grayBackground;

      var row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell(title) { InnerMargins = new PdfFlowContentMargins(5, 5, 15, 10), Font = titleFont, Background = grayBackground });
      row1.Cells.Add(new PdfFlowTableStringCell());
      flowTable.Rows.Add(row1);

      if (!string.IsNullOrWhiteSpace(description))
      {
        row1 = new PdfFlowTableRow();
        row1.Cells.Add(new PdfFlowTableStringCell(description) { InnerMargins = new PdfFlowContentMargins(5, 5, 15, 10), Multiline = true, Font = new PdfUnicodeTrueTypeFont(_fontBaseRegular, 12), Background = grayBackground });
        flowTable.Rows.Add(row1);
      }

      _pdfDocument.AddContent(flowTable);

      // add some space
      this.AddEmptyContent(30);
    }

    /// <summary>
    /// Creates the start page of the PDF document.
    /// </summary>
    private void CreateStartPage(string selectedSections)
    {
      var boldFont = new PdfUnicodeTrueTypeFont(_fontBaseBold, 14);
      var captionFont = new PdfUnicodeTrueTypeFont(_fontBaseRegular, 12);

      var flowTable = new PdfFlowTableContent(2);
      flowTable.MinRowHeight = _fontsUsed[0].Size * LINE_SPACING_HEADLINE;
      (flowTable.DefaultCell as PdfFlowTableStringCell).Font = captionFont;
      flowTable.Columns[0].Width = 45;
      flowTable.Columns[0].WidthIsRelativeToTable = true;
      flowTable.Columns[1].Width = 55;
      flowTable.Columns[1].WidthIsRelativeToTable = true;

      flowTable.Rows.AddRowWithCells();
      flowTable.Rows.AddRowWithCells();
      flowTable.Rows.AddRowWithCells();
      flowTable.Rows.AddRowWithCells();

      // DeviceName.
      var row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetText("DeviceName")) { Font = boldFont, Multiline = true });
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("DeviceName")) { Font = boldFont, Multiline = true });
      row1.MinHeight = boldFont.Size * LINE_SPACING_HEADLINE;
      flowTable.Rows.Add(row1);

      flowTable.Rows.AddRowWithCells();

      row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetText("DeviceTag")) { Font = boldFont, Multiline = true });
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("DeviceTag")) { Font = boldFont, Multiline = true });
      row1.MinHeight = boldFont.Size * LINE_SPACING_HEADLINE;
      flowTable.Rows.Add(row1);

      flowTable.Rows.AddRowWithCells();

      // Serialnumber.
      row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetText("Serialnumber")) { Font = boldFont, Multiline = true });
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("Serialnumber")) { Font = boldFont, Multiline = true });
      row1.MinHeight = boldFont.Size * LINE_SPACING_HEADLINE;
      flowTable.Rows.Add(row1);

      flowTable.Rows.AddRowWithCells();
      flowTable.Rows.AddRowWithCells();
      flowTable.Rows.AddRowWithCells();
      flowTable.Rows.AddRowWithCells();


      var backupDate = DateTime.Now;
      DateTime parsedBackupDate;
      // Only the exact invariant format "yyyy-MM-dd HH:mm:ss" is accepted; a missing or
      // differently formatted value falls back to the current time.
      if (DateTime.TryParseExact(GetValue("BackupDateValue"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedBackupDate))
      {
        backupDate = parsedBackupDate;
      }

      // Formatted with the culture from SetCultureInfo using the default general date/time
      // pattern.
      flowTable.Rows.AddRowWithCells(new object[] { this.GetValue("Date"), backupDate.ToString(_cultureInfo) });
      flowTable.Rows.AddRowWithCells(new object[] { this.GetValue("Generated"), this.GetValue("DTM_Collection") });

      flowTable.Rows.AddRowWithCells();

      // Scope.
      row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("Contents")) { Font = captionFont });
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("SensorDocumentation") + "\n" + selectedSections) { Font = captionFont, Multiline = true });
      flowTable.Rows.Add(row1);

      flowTable.Rows.AddRowWithCells();

      // User comment.
      var sComment = this.GetValue("UserNote");
      // A blank or missing UserNote is shown as "---" so the Notes row never looks empty.
      if (string.IsNullOrWhiteSpace(sComment))
        sComment = "---";

      row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("Notes")) { Font = captionFont });
      // Cell -> comment of end as user.
      row1.Cells.Add(new PdfFlowTableStringCell(sComment) { Font = captionFont, Multiline = true, ForceLongWordsWrap = true });
      flowTable.Rows.Add(row1);

      flowTable.Rows.AddRowWithCells();

      _pdfDocument.AddContent(flowTable);
      _pdfDocument.StartNewPage();

    }

    /// <summary>
    /// This method creates the header- and footer-area for the pdf document.
    /// </summary>
    private void CreateHeaderFooter()
    {
      //Header
      _pdfDocument.HeadersFooters.MainHeader = new PdfFlowDocumentHeader()
      {
        TopMargin = MARGIN_TOP
      };

      var table1 = new PdfFlowTableContent(2);
      (table1.DefaultCell as PdfFlowTableStringCell).Font = _fontsUsed[0];

      var row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

      if (_vendorImage == null)
      {
        // A picture named VendorImage is preferred; otherwise the embedded Empty.png resource
        // under this namespace's Resources folder is used.
        var picture = _navigation.Pictures.Find(image => image.Name == "VendorImage");
        if (picture == null)
        {
          var assembly = typeof(PdfGenerator).Assembly;
          _vendorImage = new PdfPngImage(assembly.GetManifestResourceStream(GetType().Namespace + ".Resources.Empty.png"));
        }
        else
        {
          _vendorImage = new PdfPngImage(picture.GetPicture());
        }
      }

      // The logo is drawn at one third of its logical size in both directions, keeping its aspect
      // ratio.
      row1.Cells.Add(new PdfFlowTableImageCell(_vendorImage) { ImageWidth = _vendorImage.LogicalWidth / 3, ImageHeight = _vendorImage.LogicalHeight / 3 });
      row1.Cells[1].HorizontalAlign = PdfGraphicAlign.Far;
      row1.Cells[1].VerticalAlign = PdfGraphicAlign.Far;

      table1.Rows.Add(row1);

      _pdfDocument.HeadersFooters.MainHeader.Content.Add(table1);


      //Footer
      _pdfDocument.HeadersFooters.MainFooter = new PdfFlowDocumentFooter()
      {
        BottomMargin = MARGIN_FOOTER_BOTTOM
      };

      // Fixed widths of 25 / 50 / 25 % of 482 pt: 120.5, 241 and 120.5 pt.
      var tableWidth = PAGE_WIDTH - MARGIN_LEFT - MARGIN_RIGHT;

      var table2 = new PdfFlowTableContent(3)
      {
        Tag = "Footer"
      };
      table2.Columns[0].WidthIsRelativeToTable = false;
      table2.Columns[0].Width = tableWidth * 0.25;
      table2.Columns[1].WidthIsRelativeToTable = false;
      table2.Columns[1].Width = tableWidth * 0.5;
      table2.Columns[2].WidthIsRelativeToTable = false;
      table2.Columns[2].Width = tableWidth * 0.25;

      // ReduceFontSize shrinks the text when a footer cell overflows, instead of wrapping it.
      table2.MinRowHeight = _fontsUsed[0].Size * LINE_SPACING_DEFAULT;

      (table2.DefaultCell as PdfFlowTableStringCell).Font = _fontsUsed[0];
      (table2.DefaultCell as PdfFlowTableStringCell).OverflowMode = PdfFlowTableStringCellOverflowMode.ReduceFontSize;
      (table2.DefaultCell as PdfFlowTableStringCell).VerticalAlign = PdfGraphicAlign.Center;

      row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

      // The middle cell shows "tag / serial", or only the serial number when the tag is empty.
      var sFooterText = this.GetValue("DeviceTag");
      if (!string.IsNullOrEmpty(sFooterText))
        sFooterText += " / ";
      var value = this.GetValue("Serialnumber");
      row1.Cells.Add(new PdfFlowTableStringCell(sFooterText + value) { HorizontalAlign = PdfGraphicAlign.Center, Font = _fontsUsed[0] });
      // This placeholder text is replaced by OnPageCreated as each page is created.
      row1.Cells.Add(new PdfFlowTableStringCell(this.GetValue("Page") + " [PageNumber] / [PageCount]") { HorizontalAlign = PdfGraphicAlign.Far, Font = _fontsUsed[0] });
      table2.Rows.Add(row1);

      table2.Rows.Add(new PdfFlowTableRow());
      _pdfDocument.HeadersFooters.MainFooter.Content.Add(table2);
    }

    /// <summary>
    /// Each call adds one justified paragraph whose line spacing is 1.5 times the font size; a null
    /// font means the body font.
    /// </summary>
    private void AddTextContent(string text, PdfFont font = null, double x = double.NaN)
    {
      var font2 = font ?? _fontsUsed[0];
      var formattedContent = new PdfFormattedContent();
      var paragraph = new PdfFormattedParagraph(text, font2);
      paragraph.LineSpacing = font2.Size * LINE_SPACING_DEFAULT;
      paragraph.HorizontalAlign = PdfStringHorizontalAlign.Justified; // space between two words gets bigger. but only text. all other contents are still on the left margin.
      paragraph.FirstLineIndent = x;
      formattedContent.Paragraphs.Add(paragraph);
      var content = new PdfFlowTextContent(formattedContent);

      _pdfDocument.AddContent(content);
    }

    /// <summary>
    /// An empty paragraph acts as vertical space whose height follows the font size, so
    /// AddEmptyContent(30) leaves about a 30 pt gap.
    /// </summary>
    private void AddEmptyContent(double size)
    {
      this.AddTextContent(string.Empty, new PdfUnicodeTrueTypeFont(_fontBaseRegular, size));
    }

    private void AddEmptyContent(PdfFont font)
    {
      this.AddTextContent(string.Empty, font);
    }

    /// <summary>
    /// Adds a headline to the document.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="level">The level.</param>
    /// <param name="underlined">flag, whether the headline should be underlined</param>
    private void AddHeadlineContent(string text, int level, bool underlined)
    {
      var availableSpace = _pdfDocument.GetAvailableSpace();
      // For level 1: 1.5 × 16 × 9 + 10 × 2 / 3 ≈ 222.7 pt; for level 3: 1.5 × 12 × 7 + 6.7 ≈ 132.7
      // pt. With less space left, the heading moves to a new page instead of ending up alone at
      // the bottom.
      var necessarySpace = LINE_SPACING_DEFAULT * _fontsUsed[level].Size * (10 - level) + _fontsUsed[0].Size * 2 / 3; // letzter Wert ist der leere Inhalt davor

      if (availableSpace.Height < necessarySpace)
        _pdfDocument.StartNewPage();

      var flowTable = new PdfFlowTableContent(1);
      flowTable.Columns[0].WidthIsRelativeToTable = false;
      flowTable.Columns[0].Width = (PAGE_WIDTH - MARGIN_LEFT - MARGIN_RIGHT);
      flowTable.MinRowHeight = 0;

      // The tag is read back by OnBeforeContentDraw, which parses the level from the second
      // space-separated token.
      flowTable.Tag = "Headline " + level + " " + text;

      var row1 = new PdfFlowTableRow();
      row1.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

      flowTable.Rows.Add(row1);
      _pdfDocument.AddContent(flowTable);

      var formattedContent = new PdfFormattedContent(text);
      (formattedContent.Paragraphs[0].Blocks[0] as PdfFormattedTextBlock).Font = _fontsUsed[level];
      formattedContent.Paragraphs[0].SpacingBefore = formattedContent.Paragraphs[0].SpacingAfter = 12;

      if (!string.IsNullOrEmpty(text))
      {
        var textStart = text.Substring(0, 1);

        // Only the first character is tested, so "2.3 Settings" counts as numbered while a
        // headline whose number is hidden does not.
        var dig = (int.TryParse(textStart, out _));
        if (dig && level <= 4)
        {
          var content = new PdfFlowHeadingContent(formattedContent);
          content.Level = level;
          content.AutoNumber = false; // The number is already part of the text.

          _pdfDocument.AddContent(content);
        }
        else
        {
          var content = new PdfFlowTextContent(formattedContent);
          _pdfDocument.AddContent(content);
        }
      }

      // The underline is a full-width, bordered, empty one-column table drawn with a 1 pt black
      // pen.
      if (underlined)
      {
        var flowTable2 = new PdfFlowTableContent(1);
        flowTable2.Columns[0].WidthIsRelativeToTable = false;
        flowTable2.Columns[0].Width = (PAGE_WIDTH - MARGIN_LEFT - MARGIN_RIGHT);
        flowTable2.Border = new PdfPen(PdfRgbColor.Black, 1);
        flowTable2.MinRowHeight = 0;

        var row2 = new PdfFlowTableRow();
        row2.Cells.Add(new PdfFlowTableStringCell() { Font = _fontsUsed[0] });

        flowTable2.Rows.Add(row2);
        _pdfDocument.AddContent(flowTable2);
      }
    }

    /// <summary>
    /// Adds a (picture) image to the document.
    /// </summary>
    /// <param name="pictureName">Name of the picture.</param>
    /// <param name="text">The text.</param>
    /// <param name="description">The description.</param>
    private void AddImage(string pictureName, string text = "", string description = "")
    {
      var picture = _navigation.Pictures.Find(image => image.Name == pictureName);

      var hasText = !string.IsNullOrEmpty(text);
      var hasDescription = !string.IsNullOrEmpty(description);

      // Room reserved in the page-break check: 12 × 1.5 = 18 pt for a caption and 10 × 1.5 = 15 pt
      // for a description.
      double minHeightForImage = 0;
      if (hasText)
        minHeightForImage += LINE_SPACING_DEFAULT * _fontsUsed[3].Size;
      if (hasDescription)
        minHeightForImage += LINE_SPACING_DEFAULT * _fontsUsed[0].Size;

      double rRawAspectRatio = 1;
      var rawHeight = 0;
      var rawWidth = 0;
      var scalingFactor = picture.ScalingFactor;

      double maxWidth = _pdfDocument.GetAvailableSpace().Width;

      PdfPngImage pdfImage = null;
      using (var imageStream = picture.GetPicture())
      using (var bitmap = SKBitmap.Decode(imageStream))
      {
        if (bitmap != null)
        {
          rawHeight = bitmap.Height;
          rawWidth = bitmap.Width;
          // Height divided by width, so a 400 × 1000 px picture gives 2.5.
          rRawAspectRatio = (float)rawHeight / rawWidth;

          using (var image = SKImage.FromBitmap(bitmap))
          using (var data = image.Encode())
          {
            pdfImage = new PdfPngImage(data.AsStream(true));
          }
        }
      }

      if (pdfImage != null)
      {
        // if the picture is higher than the page width x1.2, then scale it down first.
        if ((maxWidth * rRawAspectRatio) > maxWidth * 1.2)
        {
          maxWidth = (maxWidth * 1.2) / rRawAspectRatio;
        }

        double imageWidth = maxWidth * scalingFactor;
        double imageHeight = maxWidth * rRawAspectRatio * scalingFactor;

        // A picture narrower than the computed width keeps its pixel size, used as points: a 200 ×
        // 100 px picture with a factor of 1 is drawn at 200 × 100 pt, not stretched to 482 pt.
        if (rawWidth < imageWidth)
        {
          imageWidth = rawWidth * scalingFactor;
          imageHeight = rawHeight * scalingFactor;
        }

        var flowImage = new PdfFlowImageContent(pdfImage)
        {
          HorizontalAlign = PdfGraphicAlign.Center,
          ImageWidth = imageWidth,
          ImageHeight = imageHeight
        };
        var rImageHeight = flowImage.ImageHeight;

        var availableSpace = _pdfDocument.GetAvailableSpace();
        var necessarySpace = rImageHeight + minHeightForImage;

        // page change if necessary.
        if (availableSpace.Height < necessarySpace)
        {
          _pdfDocument.StartNewPage();

          if (string.IsNullOrEmpty(text))
          {
            this.AddEmptyContent(_fontsUsed[0]); // Abstandszeile.
          }
        }

        if (!string.IsNullOrEmpty(text))
          this.AddTextContent(text, _fontsUsed[3]);

        _pdfDocument.AddContent(flowImage);

        if (!string.IsNullOrEmpty(description))
          this.AddTextContent(description, _fontsUsed[0]);
      }
    }

    /// <summary>
    /// Adds a table to the document.
    /// </summary>
    /// <param name="er">The element holding the table columns.</param>
    /// <returns>Always true.</returns>
    private bool AddTable(ElementResult er)
    {
      // Each ArrayElement is one column, and its Rows hold the cells. Every column is assumed to
      // have at least as many Rows as the first one. An empty table is skipped before any text or
      // spacing is emitted.
      var columnCount = er.ArrayElements.Count;
      var numberOfArrayElementRows = er.ArrayElements[0].Rows.Count;

      if (numberOfArrayElementRows == 0)
      {
        return true;
      }

      if (!string.IsNullOrEmpty(er.Text))
      {
        var text = er.Text;
        var fnt = new PdfUnicodeTrueTypeFont(_fontsUsed[3]);
        fnt.Bold = false;

        this.AddTextContent(text, fnt);
      }

      this.AddEmptyContent(2);

      var tablewidth = PAGE_WIDTH - MARGIN_LEFT - MARGIN_RIGHT;

      var flowTable = new PdfFlowTableContent(columnCount);
      flowTable.Border = new PdfPen(PdfRgbColor.DarkGray, 0.5);
      flowTable.MinRowHeight = _fontsUsed[0].Size * LINE_SPACING_DEFAULT;
      (flowTable.DefaultCell as PdfFlowTableStringCell).Font = _fontsUsed[3];

      var bold_font = new PdfUnicodeTrueTypeFont(_fontsUsed[0]) { Bold = true };
      var normal_font = _fontsUsed[0];

      double[] widths = new double[columnCount];
      double[] minWidths = new double[columnCount];
      double[] maxWidths = new double[columnCount];

      // The width of two spaces in the body font is added to every measurement as cell padding.
      double padding = PdfTextEngine.MeasureString("  ", normal_font).Width;

      // 1. Get for each column min/max widths based on caption.
      for (int c = 0; c < columnCount; c++)
      {
        var text = er.ArrayElements[c].Text;

        var colwidth = PdfTextEngine.MeasureString(text, bold_font).Width + padding;
        if (maxWidths[c] < colwidth)
          maxWidths[c] = colwidth;
        var wordSum = 0D;
        var limit = colwidth / 2;
        var diff = limit;
        foreach (var word in text.Split(new[] { ' ', '\r', '\n', '\t' }))
        {
          var wordWidth = PdfTextEngine.MeasureString(word, bold_font).Width + padding;
          if (widths[c] < wordWidth)
            widths[c] = wordWidth;
          wordSum += wordWidth;
          var remainingDiff = limit - wordSum;
          if (remainingDiff > 0)
          {
            diff = remainingDiff;
            minWidths[c] = wordSum;
          }
          else if (-remainingDiff < diff)
            minWidths[c] = wordSum;
        }
      }

      // 2. Get for each column min/max width based of values.
      for (int i = 0; i < numberOfArrayElementRows; i++)
      {
        for (int c = 0; c < columnCount; c++)
        {
          var text = er.ArrayElements[c].Rows[i].Value;
          var columnWidth = PdfTextEngine.MeasureString(text, bold_font).Width + padding;

          if (maxWidths[c] < columnWidth)
            maxWidths[c] = columnWidth;
          if (minWidths[c] < columnWidth)
            minWidths[c] = columnWidth;

          foreach (var word in text.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
          {
            var wordWidth = PdfTextEngine.MeasureString(word, bold_font).Width + padding;

            if (widths[c] < wordWidth)
              widths[c] = wordWidth;
          }
        }
      }

      // Calculate actual table width from column widths.
      var summax = maxWidths.Sum();
      var summin = minWidths.Sum();
      var sumwrd = widths.Sum();

      var captions = new string[columnCount];
      var caption = false;
      var noCaption = false;

      // Fitting applies only when the longest words fit side by side. If the natural widths are
      // too wide, the minimum widths are used when they fit; otherwise the widest columns are cut
      // to their longest word one by one. Example for 482 pt: widths 300, 200 and 100 with words
      // 80, 60 and 50 and minimum sum 500: cutting the 300 column to 80 gives 380, and the loop
      // stops.
      if (sumwrd < tablewidth)
      {
        if (summax > tablewidth)
        {
          var maxSum = summax;

          // Is table width bigger than of the minimum widths?
          if (summin < tablewidth)
          {
            maxWidths = minWidths;
            maxSum = summin;
          }
          else
          {
            var ordered = maxWidths.ToList();
            var unordered = maxWidths.ToList();

            while (maxSum >= tablewidth)
            {
              var maxValue = unordered.Max();
              unordered.Remove(maxValue);
              // IndexOf on the copy finds the first column with that width that is not narrowed
              // yet. A narrowed position is marked, so of two tied columns each is narrowed once.
              int position = ordered.IndexOf(maxValue);
              ordered[position] = double.NaN;
              var a = widths[position];
              maxWidths[position] = a;
              maxSum = maxSum - (maxValue - a);
            }
          }

          summax = maxSum;
        }
      }

      // An explicit percentage wins; otherwise the columns are scaled in proportion to fill the
      // width (482 / 380 × 80 ≈ 101.5, truncated to 101); otherwise, when the sum still exceeds
      // the width, the width is split evenly. All results are truncated to whole points.
      for (var c = 0; c < columnCount; c++)
      {
        var captionText = er.ArrayElements[c].Text;
        // caption needs a non-whitespace caption while noCaption only needs a non-empty one, so
        // captions made only of spaces produce an ordinary first row instead of a silver header
        // row.
        caption = caption | !string.IsNullOrWhiteSpace(captionText);
        noCaption = noCaption | !string.IsNullOrEmpty(captionText);
        captions[c] = captionText;
        flowTable.Columns[c].WidthIsRelativeToTable = false;
        if (er.ArrayElements[c].WidthSpecified)
          flowTable.Columns[c].Width = (int)(tablewidth * er.ArrayElements[c].Width / 100);
        else if (summax < tablewidth)
          flowTable.Columns[c].Width = (int)(tablewidth / summax * maxWidths[c]);
        else
          flowTable.Columns[c].Width = (int)(tablewidth / columnCount);
      }

      if (caption)
      {
        // table with caption
        var r1 = flowTable.HeaderRows.AddRowWithCells(captions);
        for (int j = 0; j < r1.Cells.Count; j++)
        {
          (r1.Cells[j] as PdfFlowTableStringCell).Font = bold_font;
          (r1.Cells[j] as PdfFlowTableStringCell).Multiline = true;
          (r1.Cells[j] as PdfFlowTableStringCell).ForceLongWordsWrap = true;
          r1.Cells[j].Background = new PdfBrush(PdfRgbColor.Silver);
          r1.Cells[j].HorizontalAlign = PdfGraphicAlign.Center;
          r1.Cells[j].VerticalAlign = PdfGraphicAlign.Center;
        }
        r1.Background = new PdfBrush();
      }
      else if (noCaption)
      {
        // table with no caption; values in first row
        var r1 = new PdfFlowTableRow();
        for (var j = 0; j < columnCount; j++)
          r1.Cells.Add(new PdfFlowTableStringCell(captions.ElementAtOrDefault(j)) { Multiline = true, Font = normal_font });
        flowTable.Rows.Add(r1);
      }

      // Insert values to table.
      for (int i = 0; i < numberOfArrayElementRows; i++)
      {
        var r1 = new PdfFlowTableRow();
        for (var j = 0; j < columnCount; j++)
        {
          var stringCell = new PdfFlowTableStringCell(er.ArrayElements[j].Rows[i].Value) { Font = normal_font, HorizontalAlign = PdfGraphicAlign.Center, VerticalAlign = PdfGraphicAlign.Center, Multiline = true, ForceLongWordsWrap = true };
          r1.Cells.Add(stringCell);
        }
        flowTable.Rows.Add(r1);
      }

      // The height is measured against the full 482 pt text width.
      var table_height = flowTable.GetContentHeight(tablewidth);
      var availableSpace = _pdfDocument.GetAvailableSpace();
      // A new page is started only when the table does not fit and less than a sixth of the page
      // height is left. A longer table on a page with more room is allowed to split across pages.
      if (availableSpace.Height < table_height && availableSpace.Height < PAGE_HEIGHT / 6)
      {
        _pdfDocument.StartNewPage();
      }

      _pdfDocument.AddContent(flowTable);

      // Signature boxes are 75 pt high (10 × 1.5 × 5) with 8 pt labels at the bottom-left, leaving
      // room above them for signing.
      if (er.SignatureLineSpecified == true)
      {
        var flowTable2 = new PdfFlowTableContent(er.SignatureLine.Count);
        flowTable2.Border = new PdfPen(PdfRgbColor.DarkGray, 0.5);
        flowTable2.MinRowHeight = (_fontsUsed[0].Size * LINE_SPACING_DEFAULT) * 5;

        for (var c = 0; c < er.SignatureLine.Count; c++)
        {
          flowTable2.Columns[c].WidthIsRelativeToTable = true;
          if (er.SignatureLine[c].WidthSpecified)
            flowTable2.Columns[c].Width = er.SignatureLine[c].Width;
        }

        PdfFlowTableRow r1 = new PdfFlowTableRow();
        for (var j = 0; j < er.SignatureLine.Count; j++)
        {
          var stringCell = new PdfFlowTableStringCell(er.SignatureLine[j].Text) { Font = new PdfUnicodeTrueTypeFont(_fontBaseRegular, 8), HorizontalAlign = PdfGraphicAlign.Near, VerticalAlign = PdfGraphicAlign.Far, InnerMargins = new PdfFlowContentMargins(2), Multiline = true, ForceLongWordsWrap = true };
          r1.Cells.Add(stringCell);
        }
        flowTable2.Rows.Add(r1);

        _pdfDocument.AddContent(flowTable2);
      }

      // A 10 pt blank line closes every table that was emitted.
      this.AddEmptyContent(_fontsUsed[0].Size);

      return true;
    }
    #endregion

    #region UnsupportedCharacters
    /// <summary>
    /// Returns the start of each non-overlapping match from left to right: for "a≥b≥" and "≥" the
    /// result is [1, 3]. An empty search string throws.
    /// </summary>
    private List<int> AllIndexesOf(string str, string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        throw new ArgumentException("The string to find may not be empty", "value");
      }
      List<int> indexes = new List<int>();
      int index = 0;

      while (true)
      {
        index = str.IndexOf(value, index);

        if (index == -1)
        {
          return indexes;
        }

        indexes.Add(index);
        index += value.Length;
      }
    }

    /// <summary>
    /// A plain substring test against the four keys in _unsupportedCharacters.
    /// </summary>
    private bool ContainsUnsupportedCharacters(string text)
    {
      foreach (var item in _unsupportedCharacters)
      {
        if (text.Contains(item))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Only the first paragraph is processed. For each key, every text block containing it is split
    /// into text blocks in the given font with the replacement block between them, and the pieces
    /// are inserted at the block's position in reverse so they end up in reading order.
    /// Substring(index + 1) expects each key to be a single UTF-16 character, which holds for all
    /// four.
    /// </summary>
    private void ReplaceUnsupportedCharacters(PdfFormattedContent fc, PdfFont font)
    {
      Dictionary<string, PdfFormattedTextBlock> dic = new Dictionary<string, PdfFormattedTextBlock>()
      {
        { "≥", new PdfFormattedTextBlock("³", new PdfStandardFont(PdfStandardFontFace.Symbol, font.Size)) },
        { "≤", new PdfFormattedTextBlock("£", new PdfStandardFont(PdfStandardFontFace.Symbol, font.Size)) },
        { "✔", new PdfFormattedTextBlock("3", new PdfStandardFont(PdfStandardFontFace.ZapfDingbats, font.Size)) { TextColor = new PdfBrush(PdfRgbColor.Green) } },
        { "✘", new PdfFormattedTextBlock("5", new PdfStandardFont(PdfStandardFontFace.ZapfDingbats, font.Size)) { TextColor = new PdfBrush(PdfRgbColor.Red) } }
      };

      var firstParagraph = fc.Paragraphs.FirstOrDefault();

      foreach (var key in dic.Keys)
      {
        int i = 0;
        var scanning = true;
        while (scanning)
        {
          var currentTextBlock = firstParagraph.Blocks[i] as PdfFormattedTextBlock;
          var t = currentTextBlock.Text;
          var v = AllIndexesOf(t, key);

          if (v.Count > 0)
          {
            var count = 0;

            // Trace for "a≥b≥c" with indexes [1, 3]: the last index inserts "c" and then ≥; index
            // 0 inserts "b", ≥ and, since 1 > 0, the prefix "a", which gives a, ≥, b, ≥, c before
            // the original block is removed.
            for (var z = v.Count - 1; z >= 0; z--)
            {
              if (z == 0)
              {
                if (v.Count == 1)
                {
                  firstParagraph.Blocks.Insert(i, new PdfFormattedTextBlock(t.Substring(v[z] + 1), font));
                }
                else
                {
                  firstParagraph.Blocks.Insert(i, new PdfFormattedTextBlock(t.Substring(v[z] + 1, v[z + 1] - v[z] - 1), font));
                }
                count++;

                firstParagraph.Blocks.Insert(i, dic[key]);

                if (v[0] > 0)
                {
                  firstParagraph.Blocks.Insert(i, new PdfFormattedTextBlock(t.Substring(0, v[z]), font));
                }
              }
              else
              {
                if (z == v.Count - 1)
                {
                  firstParagraph.Blocks.Insert(i, new PdfFormattedTextBlock(t.Substring(v[z] + 1), font));
                  count++;
                }
                else
                {
                  firstParagraph.Blocks.Insert(i, new PdfFormattedTextBlock(t.Substring(v[z] + 1, v[z + 1] - v[z] - 1), font));
                  count++;
                }
                firstParagraph.Blocks.Insert(i, dic[key]);
              }
            }

            firstParagraph.Blocks.Remove(currentTextBlock);

            // count is the number of text pieces inserted after a replacement, and adding it moves
            // the scan forward past the newly inserted blocks.
            i += count;
          }
          i++;
          if (i >= firstParagraph.Blocks.Count)
          {
            scanning = false;
          }
        }
      }
    }

    /// <summary>
    /// Known test-result keys give a colored glyph in a standard font of the given size; any other
    /// key keeps the default block in the body font with a null brush. The trailing space separates
    /// the glyph from the value text.
    /// </summary>
    private PdfFormattedTextBlock GetSpecialCharacter(string characterKey, double fontSize)
    {
      var block = new PdfFormattedTextBlock("3 ") { Font = _fontsUsed[0] };
      PdfBrush brush = null; // only for clarity. standard is black.
      switch (characterKey)
      {
        case "SPECIAL_CHARACTER__TEST_OK":
          PdfStandardFont font = new PdfStandardFont(PdfStandardFontFace.ZapfDingbats, fontSize);
          brush = new PdfBrush(PdfRgbColor.Green);
          block = new PdfFormattedTextBlock("3 ", font);
          break;
        case "SPECIAL_CHARACTER__TEST_FAILED":
          font = new PdfStandardFont(PdfStandardFontFace.ZapfDingbats, fontSize);
          brush = new PdfBrush(PdfRgbColor.Red);
          block = new PdfFormattedTextBlock("5 ", font);
          break;
        case "SPECIAL_CHARACTER__NOT_TESTED":
          font = new PdfStandardFont(PdfStandardFontFace.Symbol, fontSize);
          brush = new PdfBrush(PdfRgbColor.DarkGray);
          block = new PdfFormattedTextBlock("- ", font); // Unicode 002D
          break;
      }
      block.TextColor = brush;
      return block;
    }
    #endregion

    #region Events
    /// <summary>
    /// Runs when each piece of content is about to be drawn. Only contents tagged by
    /// AddHeadlineContent are checked, and for those the level is parsed from the tag. At level 1
    /// the reserve is 100 + 1 × 1.25 × 16 = 120 pt, so a headline marker whose top lies more than
    /// 722 pt down on an 842 pt page starts a new page.
    /// </summary>
    private void OnBeforeContentDraw(object sender, PdfFlowContentDrawEventArgs e)
    {
      if (e.Content != null)
      {
        if (e.Content.Tag != null)
        {
          var tag = e.Content.Tag.ToString().ToLowerInvariant();

          if (tag.StartsWith("headline "))
          {
            var level = int.Parse(tag.Split(' ').ElementAtOrDefault(1));

            if (e.ContentBounds.Top + 100 + level * LINE_SPACING_HEADLINE * _fontsUsed[level].Size > e.Page.Height)
            {
              _pdfDocument.StartNewPage();
            }
          }
        }
      }
    }

    /// <summary>
    /// Each new page increments the counter. With the contents list enabled, the second page shown
    /// is numbered 3, so pages read 1, 3, 4 and so on. While contents pages are generated, each one
    /// shows its counter and then resets it to 1, so the contents pages after the first show 2. The
    /// number replaces the text of the third footer cell.
    /// </summary>
    private void OnPageCreated(object sender, PdfFlowPageCreatedEventArgs e)
    {
      _currentPage++;
      if (_withToc && _currentPage == 2 && !_nextPageIsToc)
        _currentPage++;

      PdfFlowDocument flowDocument = sender as PdfFlowDocument;
      if (flowDocument != null)
      {
        PdfFlowTableContent pageNumberTable = flowDocument.HeadersFooters.MainFooter.Content[0] as PdfFlowTableContent;
        if (pageNumberTable != null)
        {
          PdfFlowTableStringCell cell = pageNumberTable.Rows[0].Cells[2] as PdfFlowTableStringCell;
          if (cell != null)
            cell.Content = String.Format("{0} {1}", this.GetValue("Page"), _currentPage);
        }
      }

      if (_withToc && _nextPageIsToc) _currentPage = 1;
    }
    #endregion

  }
}
