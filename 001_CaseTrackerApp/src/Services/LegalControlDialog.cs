namespace CaseTracker.App.Services;

/// <summary>
/// Opens the «Живой контроль» request form from the page: empty, with cases preselected, or for one
/// case with a question for the lawyer.
/// </summary>
public static class LegalControlDialog
{
    public static Task ShowAsync(MainPage page, IEnumerable<Guid>? caseIds = null, string? question = null) =>
        Dialogs.LegalControlAsync(page, caseIds, question);

    public static Task ShowAsync(MainPage page, Guid caseId, string? question) =>
        Dialogs.LegalControlAsync(page, [caseId], question);
}
