using System;
using System.IO;
using ZALVAREN.Documentation.Generator;

namespace ZALVAREN.Documentation.Contracts
{
  /// <summary>
  /// A picture carried in the data as text, hex or base64 encoded.
  /// </summary>
  public class Picture
  {
    public string Name { get; set; }

    public double ScalingFactor { get; set; } = 1;

    /// <summary><see cref="PdfGenerator.PICTURE_ENCODING__HEX"/> or <see cref="PdfGenerator.PICTURE_ENCODING__BASE64"/>.</summary>
    public string Encoding { get; set; } = PdfGenerator.PICTURE_ENCODING__BASE64;

    public string Data { get; set; } = "";

    /// <summary>
    /// Returns a new stream of the picture's bytes.
    /// </summary>
    public Stream GetPicture()
    {
      var bytes = Encoding == PdfGenerator.PICTURE_ENCODING__HEX
        ? Convert.FromHexString(string.Concat(Data.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)))
        : Convert.FromBase64String(Data);
      return new MemoryStream(bytes);
    }
  }
}
