/*
 * Shows a notice as a Windows toast by calling the Windows Runtime through combase.dll directly.
 * Submit escapes the notice into toast XML and queues a work item. Show runs in that work item:
 * once per instance it first writes the AppUserModelID and the click protocol under the current
 * user's registry classes, then activates the toast manager, a notifier for that ID, an XML
 * document and a toast, and shows the toast. Errors inside the work item are swallowed.
 */
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace Selsarex.NotificationNative063.Windows;

/// <summary>
/// Shows a notice as a Windows toast through the Windows Runtime toast API, under the catalog's
/// AppUserModelID. A click opens the catalog's protocol, registered for the current user to start
/// the program with GenericToastCatalog.OpenArgument alone. Submit only queues the work. Windows only.
/// </summary>
internal sealed class WindowsToastPort(WindowsNotificationApplication application) : IWindowsGenericToastPort
{
    private readonly (string AppUserModelId, string OpenProtocol) target = GenericToastCatalog.Target(application);
    /// <summary>
    /// Set only after Register returns, so if Register throws the flag stays false and the next
    /// Show writes the registry again.
    /// </summary>
    private volatile bool registered;

    public void Submit(GenericNotice notice)
    {
        // SecurityElement.Escape turns <, >, &, quotes and apostrophes in the title and body into
        // entities, so notice text cannot close the text elements early; launch holds only the
        // protocol and a colon.
        var xml = $"<toast activationType=\"protocol\" launch=\"{target.OpenProtocol}:\"><visual><binding template=\"ToastGeneric\">" +
            $"<text>{SecurityElement.Escape(notice.Title)}</text><text>{SecurityElement.Escape(notice.Body)}</text></binding></visual></toast>";
        // The work item runs after Submit has returned, so a refusal by Windows never reaches the
        // sink's Publish, whose OsSubmissionFailed only wraps exceptions thrown synchronously
        // here.
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            // Windows may refuse a toast (notifications off, focus assist); the notice is then dropped.
            try { Show(xml); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }, null);
    }

    private void Register()
    {
        // CreateSubKey opens the key when it already exists, so repeating the registration only
        // rewrites the same values.
        using (var id = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + target.AppUserModelId))
            id.SetValue("DisplayName", "SELSAREX");
        using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + target.OpenProtocol);
        protocol.SetValue("", "URL:SELSAREX");
        protocol.SetValue("URL Protocol", "");
        using var command = protocol.CreateSubKey(@"shell\open\command");
        // The executable path is quoted so a path with spaces stays one argument; nothing from the
        // clicked URL is passed on to the program.
        command.SetValue("", $"\"{Environment.ProcessPath}\" {GenericToastCatalog.OpenArgument}");
    }

    private void Show(string xml)
    {
        if (!registered) { Register(); registered = true; }
        // 1 requests the multithreaded apartment. Only a non-negative result, including the
        // already-initialized success code, must be balanced by RoUninitialize, which is why the
        // flag is kept.
        var initialized = RoInitialize(1) >= 0;
        IntPtr manager = 0, notifier = 0, instance = 0, document = 0, factory = 0, toast = 0;
        try
        {
            var id = typeof(IToastNotificationManagerStatics).GUID;
            Check(WithString("Windows.UI.Notifications.ToastNotificationManager", s => RoGetActivationFactory(s, ref id, out manager)));
            // The wrapper takes its own reference and lets interop dispatch through the declared
            // vtable; the raw pointer still needs its own release in the finally block.
            var statics = (IToastNotificationManagerStatics)Marshal.GetObjectForIUnknown(manager);
            Check(WithString(target.AppUserModelId, s => statics.CreateToastNotifierWithId(s, out notifier)));
            Check(WithString("Windows.Data.Xml.Dom.XmlDocument", s => RoActivateInstance(s, out instance)));
            var io = (IXmlDocumentIO)Marshal.GetObjectForIUnknown(instance);
            Check(WithString(xml, io.LoadXml));
            var documentId = new Guid("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
            // The toast factory takes the document through this interface rather than through
            // IXmlDocumentIO, so the instance is queried for it, which adds one more owned
            // reference.
            Check(Marshal.QueryInterface(instance, in documentId, out document));
            id = typeof(IToastNotificationFactory).GUID;
            Check(WithString("Windows.UI.Notifications.ToastNotification", s => RoGetActivationFactory(s, ref id, out factory)));
            Check(((IToastNotificationFactory)Marshal.GetObjectForIUnknown(factory)).CreateToastNotification(document, out toast));
            Check(((IToastNotifier)Marshal.GetObjectForIUnknown(notifier)).Show(toast));
        }
        finally
        {
            foreach (var pointer in new[] { toast, factory, document, instance, notifier, manager })
                if (pointer != 0) Marshal.Release(pointer);
            if (initialized) RoUninitialize();
        }
    }

    private static void Check(int result) => Marshal.ThrowExceptionForHR(result);

    /// <summary>
    /// Wraps a .NET string in a Windows Runtime string for one call, with the length counted in
    /// UTF-16 code units, and deletes it even when the call throws.
    /// </summary>
    private static int WithString(string value, Func<IntPtr, int> call)
    {
        Check(WindowsCreateString(value, value.Length, out var text));
        try { return call(text); }
        finally { WindowsDeleteString(text); }
    }

    [DllImport("combase.dll")] private static extern int RoInitialize(int type);
    [DllImport("combase.dll")] private static extern void RoUninitialize();
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll")] private static extern int RoActivateInstance(IntPtr classId, out IntPtr instance);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string source, int length, out IntPtr text);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr text);

    // Windows Runtime interfaces as IUnknown-based COM: the three IInspectable slots come first and are never called.
    [ComImport, Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IToastNotificationManagerStatics
    {
        void GetIids(); void GetRuntimeClassName(); void GetTrustLevel();
        /// <summary>
        /// CreateToastNotifier is declared so that CreateToastNotifierWithId falls on the next
        /// vtable slot; the method order here must match the native layout.
        /// </summary>
        [PreserveSig] int CreateToastNotifier(out IntPtr notifier);
        [PreserveSig] int CreateToastNotifierWithId(IntPtr applicationId, out IntPtr notifier);
    }

    [ComImport, Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IToastNotifier
    {
        void GetIids(); void GetRuntimeClassName(); void GetTrustLevel();
        [PreserveSig] int Show(IntPtr notification);
    }

    [ComImport, Guid("04124B20-82C6-4229-B109-FD9ED4662B53"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IToastNotificationFactory
    {
        void GetIids(); void GetRuntimeClassName(); void GetTrustLevel();
        [PreserveSig] int CreateToastNotification(IntPtr content, out IntPtr notification);
    }

    [ComImport, Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IXmlDocumentIO
    {
        void GetIids(); void GetRuntimeClassName(); void GetTrustLevel();
        [PreserveSig] int LoadXml(IntPtr xml);
    }
}
