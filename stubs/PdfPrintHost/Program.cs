// Stand-in for the PDF print host (tools/PdfPrintHost/TalneRo.PdfPrintHost.exe) that the App's
// WindowsPdfPrinter runs to put a case sheet on the printer. The printer is a device, so this
// program stands for it: it checks the PDF, counts its pages, and answers as the real host does,
// without sending anything to a printer.
// Usage: TalneRo.PdfPrintHost --print <pdf path> <printer name> <copies>
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

if (args.Length != 4 || args[0] != "--print" || !int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out var copies) || copies < 1)
{
    Console.Error.WriteLine("usage: --print <pdf> <printer> <copies>");
    return 2;
}

if (!File.Exists(args[1]))
{
    Console.Error.WriteLine("PDF introuvable: " + args[1]);
    return 3;
}

var text = Encoding.Latin1.GetString(File.ReadAllBytes(args[1]));
if (!text.StartsWith("%PDF-", StringComparison.Ordinal))
{
    Console.Error.WriteLine("Le fichier n'est pas un PDF.");
    return 4;
}

// Each page object carries "/Type /Page"; "/Type /Pages" is the page tree and is not counted.
var pages = Regex.Count(text, @"/Type\s*/Page(?![s\w])");
if (pages == 0)
{
    Console.Error.WriteLine("Le PDF ne contient aucune page.");
    return 5;
}

Console.WriteLine($"printer={args[2]} copies={copies}");
Console.WriteLine($"mode=windows-pdf-print pages={pages}");
return 0;
