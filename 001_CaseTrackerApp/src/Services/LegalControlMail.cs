/*
 * Hands a legal-control letter to the user's mail program. The CSV attachment and the full text go
 * into a fresh temp folder first. Three routes are then tried in turn: the Windows compose dialog,
 * Simple MAPI on a dedicated STA thread, and a mailto link. A MAPI cancel is the only outcome that
 * stops the chain early. The returned string is empty when a compose window opened with the
 * attachment; otherwise it names the folder so the user can attach the files by hand.
 */
using CaseTracker.Core;
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.Email;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;

namespace CaseTracker.App.Services;

public static class LegalControlMail
{
    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(nint session, nint hwnd, MapiMessageW message, int flags, int reserved);

    public static async Task<(LegalMailResult, string)> ComposeAsync(LegalControlLetter letter, string email)
    {
        // Mail clients usually read files by path, then close their handles
        // asynchronously. Never reuse one attachment name across handoffs.
        var folder = Path.Combine(Path.GetTempPath(), "CaseTracker", "legal-control",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "legal-control.csv");
        await File.WriteAllBytesAsync(path, letter.Attachment);
        var textPath = Path.Combine(folder, "legal-control.txt");
        await File.WriteAllTextAsync(textPath, letter.FullBody);
        // This route attaches only the CSV. Any exception from it yields false, so the code moves
        // on to MAPI rather than failing.
        if (await TryWindowsMailAsync(letter, email, path)) return (LegalMailResult.Opened, "");

        var result = await Task.Run(() => SendOnStaThread(email, letter.Subject, letter.Body, path, letter.AttachmentName));
        // MAPI returns 0 for success and 1 when the user aborts its dialog. A cancel ends here
        // instead of opening another route. Every other code, including the wrapper's 2, falls
        // through to mailto.
        if (result == 0) return (LegalMailResult.Opened, "");
        if (result == 1) return (LegalMailResult.Cancelled, "");
        if (await TryMailtoAsync(email, letter, path, textPath))
            return (LegalMailResult.Opened, $"Письмо открыто. Прикрепите CSV и полный текст заявки вручную из папки: {folder}");
        return (LegalMailResult.Failed, $"Не удалось открыть почтовую программу. Таблица дел и полный текст заявки сохранены в папке: {folder}");
    }

    private static async Task<bool> TryWindowsMailAsync(LegalControlLetter letter, string email, string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            await EmailManager.ShowComposeNewEmailAsync(new EmailMessage
            {
                Subject = letter.Subject,
                Body = letter.Body,
                To = { new EmailRecipient(email) },
                Attachments = { new EmailAttachment(letter.AttachmentName,
                    RandomAccessStreamReference.CreateFromFile(file)) }
            });
            return true;
        }
        catch (Exception) { return false; }
    }

    private static async Task<bool> TryMailtoAsync(string email, LegalControlLetter letter, string path, string textPath)
    {
        try { return await Launcher.LaunchUriAsync(letter.MailtoUri(email, path, textPath)); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Runs MAPI on a new STA thread and blocks on Join. ComposeAsync calls this through Task.Run,
    /// so the wait stays off the caller's thread.
    /// </summary>
    private static int SendOnStaThread(string email, string subject, string body, string path, string fileName)
    {
        // Stays 2 when mapi32 or its export cannot be loaded, which ComposeAsync treats like any
        // other failure.
        var result = 2;
        var thread = new Thread(() =>
        {
            try { result = SendMapi(email, subject, body, path, fileName); }
            catch (EntryPointNotFoundException) { result = 2; }
            catch (DllNotFoundException) { result = 2; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }

    private static int SendMapi(string email, string subject, string body, string path, string fileName)
    {
        // RecipClass 1 is the MAPI primary (To) recipient, and the address carries the SMTP:
        // prefix.
        var to = new MapiRecipDescW { RecipClass = 1, Name = email, Address = "SMTP:" + email };
        // Position -1 leaves the attachment's place in the body unspecified. FileName is the name
        // shown in the message, while PathName points at the temp copy.
        var attachment = new MapiFileDescW { Position = -1, PathName = path, FileName = fileName };
        // The recipient and file descriptors are passed as raw pointers, so they are copied into
        // unmanaged memory that must outlive the call.
        var recip = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDescW>());
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            Marshal.StructureToPtr(to, recip, false);
            Marshal.StructureToPtr(attachment, file, false);
            var message = new MapiMessageW { Subject = subject, NoteText = body, RecipCount = 1, Recips = recip, FileCount = 1, Files = file };
            // Flags 0x9 combine MAPI_LOGON_UI and MAPI_DIALOG, so the client shows its compose
            // window instead of sending silently.
            return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, message, 0x00000009, 0);
        }
        finally
        {
            // DestroyStructure frees the strings that StructureToPtr allocated, and it must run
            // before FreeHGlobal releases the blocks themselves.
            Marshal.DestroyStructure<MapiRecipDescW>(recip);
            Marshal.DestroyStructure<MapiFileDescW>(file);
            Marshal.FreeHGlobal(recip);
            Marshal.FreeHGlobal(file);
        }
    }

    /// <summary>
    /// The field order and types mirror the native Unicode MAPI descriptors, and strings marshal as
    /// wide-string pointers. Reordering or retyping fields corrupts the layout MAPI reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class MapiRecipDescW
    {
        public int Reserved;
        public int RecipClass;
        public string Name = "";
        public string Address = "";
        public int EidSize;
        public IntPtr EntryId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class MapiFileDescW
    {
        public int Reserved;
        public int Flags;
        public int Position;
        public string PathName = "";
        public string FileName = "";
        public nint FileType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class MapiMessageW
    {
        public int Reserved;
        public string Subject = "";
        public string NoteText = "";
        public string MessageType = "";
        public string DateReceived = "";
        public string ConversationId = "";
        public int Flags;
        public nint Originator;
        public int RecipCount;
        public nint Recips;
        public int FileCount;
        public nint Files;
    }
}
