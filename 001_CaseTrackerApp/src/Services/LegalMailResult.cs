/*
 * Names the three outcomes a legal-mail operation can report: opened, cancelled or failed.
 */
namespace CaseTracker.App.Services;

public enum LegalMailResult { Opened, Cancelled, Failed }
