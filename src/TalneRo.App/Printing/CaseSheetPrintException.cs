namespace TalneRo.App.Printing;

/// <summary>
/// A case sheet could not be printed; the inner exception holds the cause.
/// </summary>
public sealed class CaseSheetPrintException : Exception
{
    public CaseSheetPrintException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
