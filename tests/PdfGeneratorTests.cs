/*
 * Builds Navigation XML from small string helpers and runs PdfGenerator through its file, stream,
 * async and built-object entry points. Each produced PDF is read back with PdfPig, and the tests
 * check the page count, page text and image count. Doc always adds the settings that supply the
 * words "Page", "Contents", "Device data" and "Title", plus a visible Maker entry "ACME", so many
 * expected strings come from there. The last test also calls LineBreakerJapanese.Split directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using Xunit;
using ZALVAREN.Documentation.Contracts;
using ZALVAREN.Documentation.Fonts;
using ZALVAREN.Documentation.Generator;

public class PdfGeneratorTests
{
  // A 2x2 PNG.
  private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEUlEQVR42mP4zwAEIOI/EAAAHu8F+zWBoMAAAAAASUVORK5CYII=";

  /// <summary>
  /// A DeviceData entry whose Name and Text are both the name, carrying the setting in Value and
  /// marked not visible.
  /// </summary>
  private static string Setting(string name, string value) => $"<ElementResult><Name>{name}</Name><Text>{name}</Text><Value>{value}</Value><Visible>false</Visible></ElementResult>";

  private static string Row(string text, string value, string more = "") => $"<ElementResult><Text>{text}</Text><Value>{value}</Value>{more}</ElementResult>";

  /// <summary>
  /// Child pages nest inside ChildNavPages, so a Page call passed as children adds one heading
  /// level: First → 2, its child → 2.1.
  /// </summary>
  private static string Page(string name, string items = "", string children = "") => $"<NavPage><Name>{name}</Name><Text>{name}</Text><Items>{items}</Items><ChildNavPages>{children}</ChildNavPages></NavPage>";

  /// <summary>
  /// The four fixed settings give the page label, the contents title, the device data heading and
  /// the cover title. Maker is the only visible device data entry, so "ACME" in the text shows that
  /// the device data section was printed.
  /// </summary>
  private static string Doc(string settings, string pages, string pictures = "") =>
    $"<Navigation><DeviceData>{Setting("Page", "Page")}{Setting("TableOfContent", "Contents")}{Setting("DeviceData", "Device data")}{Setting("SensorDocumentation", "Title")}{settings}"
    + $"<ElementResult><Name>Maker</Name><Text>Maker</Text><Value>ACME</Value></ElementResult></DeviceData><Items>{pages}</Items><Pictures>{pictures}</Pictures></Navigation>";

  /// <summary>Writes the XML to a file, makes the PDF from it and reads back each page's text and image count.</summary>
  private static (string Text, int Images)[] Render(string xml, PdfGenerator generator = null)
  {
    // GetTempFileName creates both files; the generator writes the PDF over the empty second one.
    var xmlPath = Path.GetTempFileName();
    var pdfPath = Path.GetTempFileName();
    File.WriteAllText(xmlPath, xml);
    // A false return fails the test here, before the empty file would be read.
    Assert.True((generator ?? new PdfGenerator()).CreatePdfDocument(xmlPath, pdfPath));
    return Read(File.ReadAllBytes(pdfPath));
  }

  private static (string Text, int Images)[] Read(byte[] pdf)
  {
    // Pieces drawn separately come back joined without a separator, which is why tests expect
    // strings such as "LabelValue".
    using (var document = PdfDocument.Open(pdf))
      return document.GetPages().Select(p => (p.Text, p.GetImages().Count())).ToArray();
  }

  /// <summary>
  /// For checks that do not care on which page the text falls.
  /// </summary>
  private static string AllText((string Text, int Images)[] pages) => string.Concat(pages.Select(p => p.Text));

  [Fact]
  public void XmlFileToPdfFile()
  {
    var generator = new PdfGenerator();
    // With Cover set, this gives three pages: cover, contents, body. Device data takes heading 1,
    // so First is 2 and its child is 2.1.
    var xml = Doc(Setting("Cover", "1"), Page("First", Row("Label", "Value"), Page("Child")) + Page("Second"));
    var pages = Render(xml, generator);

    Assert.Equal(3, pages.Length);
    Assert.Contains("Title", pages[0].Text);
    Assert.Contains("Page 1", pages[0].Text);
    Assert.Contains("Contents", pages[1].Text);
    // The contents line runs from the heading through dot leaders to its page number, 3.
    Assert.Matches(@"2\.1 Child \.+3", pages[1].Text);
    Assert.Contains("Page 3", pages[2].Text);
    foreach (var text in new[] { "1 Device data", "2 First", "2.1 Child", "3 Second", "LabelValue" })
      Assert.Contains(text, pages[2].Text);

    // A second document from the same generator counts its pages anew.
    var again = Render(xml, generator);
    Assert.Contains("Page 1", again[0].Text);
    Assert.Contains("Page 3", again[2].Text);
  }

  // A UI thread blocked in the synchronous call: what is posted to it never runs.
  private sealed class BlockedContext : SynchronizationContext
  {
    /// <summary>
    /// Drops every callback. A synchronous call that resumed on this context would wait forever.
    /// </summary>
    public override void Post(SendOrPostCallback callback, object state) { }
  }

  [Fact]
  public void SynchronousCallFinishesOnABlockedSynchronizationContext()
  {
    var result = false;
    var thread = new Thread(() =>
    {
      // Set only on this thread, so other tests keep their own context.
      SynchronizationContext.SetSynchronizationContext(new BlockedContext());
      using (var xml = new MemoryStream(Encoding.UTF8.GetBytes(Doc("", Page("First")))))
        result = new PdfGenerator().CreatePdfDocument(xml, Path.GetTempFileName());
    }) { IsBackground = true };
    thread.Start();

    // Join returns false after 30 seconds, which turns a hang into a failure instead of a stuck
    // test run.
    Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
    Assert.True(result);
  }

  [Fact]
  public async Task XmlStreamToPdfStream()
  {
    using (var xml = new MemoryStream(Encoding.UTF8.GetBytes(Doc("", Page("First")))))
    using (var pdf = new MemoryStream())
    {
      Assert.True(await new PdfGenerator().CreatePdfDocument(xml, pdf));
      // ToArray copies the whole stream whatever its position, so no rewind is needed.
      Assert.Contains("2 First", AllText(Read(pdf.ToArray())));
    }
  }

  [Fact]
  public async Task NavigationBuiltInCodeToPdfFile()
  {
    var navigation = new Navigation();
    // The only device data entry is not visible, so the body heading is numbered 1 rather than 2.
    navigation.DeviceData.Add(new ElementResult { Name = "DeviceData", Value = "Device data", Visible = false });
    navigation.Items.Add(new NavPage { Name = "Built", Text = "Built", Items = { new ElementResult { Text = "Label", Value = "Value" } } });
    var path = Path.GetTempFileName();

    Assert.True(await new PdfGenerator().CreatePdfDocumentAsync(navigation, path));

    var text = AllText(Read(File.ReadAllBytes(path)));
    Assert.Contains("1 Built", text);
    Assert.Contains("LabelValue", text);
  }

  [Fact]
  public void SetCultureInfoFormatsTheBackupDate()
  {
    var generator = new PdfGenerator();
    // German formatting puts day, month and year in that order with dots, and keeps the time as
    // given.
    generator.SetCultureInfo(new CultureInfo("de-DE"));

    var pages = Render(Doc(Setting("Cover", "1") + Setting("BackupDateValue", "2026-11-30 14:05:00"), Page("First")), generator);

    Assert.Contains("30.11.2026 14:05:00", pages[0].Text);
  }

  [Fact]
  public void XmlThatDoesNotFitTheFormatGivesFalse()
  {
    // A non-numeric TabPosPercent, and below it a picture name missing from Pictures, must both
    // give false.
    using (var xml = new MemoryStream(Encoding.UTF8.GetBytes("<Navigation><Items><NavPage><TabPosPercent>wide</TabPosPercent></NavPage></Items></Navigation>")))
      Assert.False(new PdfGenerator().CreatePdfDocument(xml, Path.GetTempFileName()));

    using (var xml = new MemoryStream(Encoding.UTF8.GetBytes(Doc("", Page("First", "<ElementResult><Picture>Missing</Picture></ElementResult>")))))
      Assert.False(new PdfGenerator().CreatePdfDocument(xml, Path.GetTempFileName()));
  }

  [Fact]
  public void HeadingNumbersAreHiddenBySettingAndFromLevelFour()
  {
    // The setting removes numbers at every level, including the child's "2.1".
    var hidden = AllText(Render(Doc(Setting("HideHeadlineNumbers", "1"), Page("First", "", Page("Child")))));
    Assert.Contains("First", hidden);
    Assert.DoesNotContain("2 First", hidden);
    Assert.DoesNotContain("2.1 Child", hidden);

    // Three levels get numbers; the fourth heading is shown without one.
    var deep = AllText(Render(Doc("", Page("One", "", Page("Two", "", Page("Three", "", Page("Four")))))));
    Assert.Contains("2.1.1 Three", deep);
    Assert.Contains("Four", deep);
    Assert.DoesNotContain("2.1.1.1", deep);
  }

  [Fact]
  public void StartPageNeedsCoverAndShownDeviceData()
  {
    // Hiding device data removes the cover and contents even with Cover set, so the one page
    // starts at heading 1 and has no "ACME".
    var hidden = Render(Doc(Setting("Cover", "1") + Setting("HideDeviceDate", "1"), Page("First")));
    Assert.Single(hidden);
    Assert.Contains("1 First", hidden[0].Text);
    Assert.DoesNotContain("ACME", hidden[0].Text);
    Assert.DoesNotContain("Contents", hidden[0].Text);

    // An empty Cover value gives one page with device data but no cover; "---" must not appear.
    var noCover = Render(Doc(Setting("Cover", ""), Page("First")));
    Assert.Single(noCover);
    Assert.Contains("ACME", noCover[0].Text);
    Assert.DoesNotContain("---", noCover[0].Text);
    Assert.DoesNotContain("Contents", noCover[0].Text);
  }

  [Fact]
  public void ValuesGetSynchronizationAndTestMarksAndGlyphs()
  {
    // Synchronized false puts "*" before the value. The three test results put "✔ ", "✘ " and "- "
    // before it. "5 V" must come back unchanged, and the Range row checks that ≥, ≤, ✔ and ✘
    // inside a value come through as written.
    var text = AllText(Render(Doc("", Page("First",
      Row("Sync", "5 V", "<Synchronized>false</Synchronized>")
      + Row("Ok", "Good", "<TestResult>SPECIAL_CHARACTER__TEST_OK</TestResult>")
      + Row("Fail", "Bad", "<TestResult>SPECIAL_CHARACTER__TEST_FAILED</TestResult>")
      + Row("Untested", "None", "<TestResult>SPECIAL_CHARACTER__NOT_TESTED</TestResult>")
      + Row("Range", "≥ 1 ≤ 9 ✔ ✘ x")))));

    Assert.Contains("Sync*5 V", text);
    Assert.Contains("Ok✔ Good", text);
    Assert.Contains("Fail✘ Bad", text);
    Assert.Contains("Untested- None", text);
    Assert.Contains("Range≥ 1 ≤ 9 ✔ ✘ x", text);
  }

  [Fact]
  public void TablesShowCaptionsValuesAndSignatureLine()
  {
    // One column template with a single row; {0} is the column caption and {1} its value.
    var column = "<ArrayElement><Text>{0}</Text><Rows><ArrayElementRow><Value>{1}</Value></ArrayElementRow></Rows></ArrayElement>";
    var table = "<ElementResult><Text>Table</Text><ArrayElements>" + string.Format(column, "Point", "p1") + string.Format(column, "Level", "l1") + "</ArrayElements>"
      + "<SignatureLine><SignatureLineCell><Text>Signed</Text></SignatureLineCell></SignatureLine></ElementResult>";
    // A table whose only column has no rows must leave no trace, its caption included.
    var empty = "<ElementResult><Text>Nothing</Text><ArrayElements><ArrayElement><Text>Empty</Text></ArrayElement></ArrayElements></ElementResult>";

    var text = AllText(Render(Doc("", Page("First", table + empty))));

    Assert.Contains("TablePointLevelp1l1Signed", text);
    Assert.DoesNotContain("Nothing", text);
    Assert.DoesNotContain("Empty", text);
  }

  [Fact]
  public void PicturesInHexAndBase64AreDrawnBesideTheHeaderImage()
  {
    // The same 2x2 image as uppercase hex, so the two pictures differ only in their Encoding.
    var hex = Convert.ToHexString(Convert.FromBase64String(Png));
    var pictures = $"<Picture><Name>A</Name><Encoding>hex</Encoding><Data>{hex}</Data></Picture><Picture><Name>B</Name><Encoding>base64</Encoding><Data>{Png}</Data></Picture>";
    var items = "<ElementResult><Text>Hex picture</Text><Picture>A</Picture></ElementResult><ElementResult><Picture>B</Picture><Description>Base64 picture</Description></ElementResult>";

    var pages = Render(Doc("", Page("First", items), pictures));

    Assert.Single(pages);
    // Two item pictures plus the header image.
    Assert.Equal(3, pages[0].Images);
    Assert.Contains("Hex picture", pages[0].Text);
    Assert.Contains("Base64 picture", pages[0].Text);
  }

  [Fact]
  public void JapaneseTextIsDrawnAndBrokenIntoLines()
  {
    // With LanguageId JA, Japanese labels, values and messages must come through intact.
    var text = AllText(Render(Doc(Setting("LanguageId", "JA"), Page("設定", Row("温度センサーの測定範囲", "正常") + "<ElementResult><Message>「設定」を保存してください。</Message></ElementResult>"))));
    Assert.Contains("温度センサーの測定範囲", text);
    Assert.Contains("「設定」を保存してください。", text);

    var sample = "「温度」は、ABC123です。";
    var pieces = LineBreakerJapanese.Split(sample).ToArray();
    Assert.Equal(sample, string.Concat(pieces));
    Assert.Contains(pieces, p => p.Contains("ABC123"));
    // No piece may start with 。, 」 or 、, or end with 「. ABC123 stays in one piece, and the pieces
    // join back into the sample.
    Assert.DoesNotContain(pieces, p => "。」、".Contains(p[0]) || p.EndsWith("「"));
    Assert.True(pieces.Length > 3);
  }
}
