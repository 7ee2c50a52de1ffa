// Usage: dotnet run --project example -- <xml> <pdf>
using System;
using ZALVAREN.Documentation.Generator;

var ok = new PdfGenerator().CreatePdfDocument(args[0], args[1]);
Console.WriteLine(ok ? "Written: " + args[1] : "Failed: the data does not fit the format.");
return ok ? 0 : 1;
