namespace TalneRo.App.Printing;

/// <summary>
/// Printed is false when no Windows printer was there to print on.
/// </summary>
public sealed record PrintPdfResult(bool Printed);
