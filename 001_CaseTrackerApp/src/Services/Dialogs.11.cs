/*
 * Defines the account screen values available only inside the partial Dialogs class.
 */
namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    /// <summary>
    /// Private, so only code within Dialogs can use these values.
    /// </summary>
    private enum AccountScreen { SignIn, Register, Confirm, PasswordSent, Close }
}
