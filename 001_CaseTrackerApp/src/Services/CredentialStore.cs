/*
 * Keeps one account session as JSON in the Windows credential vault under a fixed resource and
 * user name, so Save, Load and Clear all work on the same entry. Load returns null when that entry
 * is missing or its JSON does not parse.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using CaseTracker.Core;
using Windows.Security.Credentials;

namespace CaseTracker.App.Services;

public static class CredentialStore
{
    private const string Resource = "CaseTracker.Soltedex.Session.v1";

    public static AccountSession? Load()
    {
        try
        {
            var credential = new PasswordVault().Retrieve(Resource, "current");
            // Retrieve leaves the password unloaded until this call fills it in.
            credential.RetrievePassword();
            return JsonSerializer.Deserialize<AccountSession>(credential.Password, CaseRepository.Json);
        }
        catch (Exception exception) when (exception is COMException or JsonException)
        {
            return null;
        }
    }

    public static void Save(AccountSession session)
    {
        var vault = new PasswordVault();
        vault.Add(new(Resource, "current", JsonSerializer.Serialize(session, CaseRepository.Json)));
    }

    public static void Clear()
    {
        try
        {
            var vault = new PasswordVault();
            vault.Remove(vault.Retrieve(Resource, "current"));
        }
        catch (COMException)
        {
        }
    }
}
