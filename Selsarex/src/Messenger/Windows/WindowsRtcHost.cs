using Microsoft.Web.WebView2.Core;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.NativeRtc;
using Selsarex.Messenger.WindowsVoiceHost061;

namespace Selsarex.Messenger.Windows;

/// <summary>
/// The call window: an owned WPF window with its own WebView2 on https://selsarex-rtc.local/call.html
/// (the UI-rtc folder next to the program). Only that document may load, only it gets the
/// microphone (and the camera for video calls) while alive() holds, and only its messages reach
/// the session. Everything runs on the UI thread.
/// </summary>
internal sealed class WindowsRtcHost
{
    const string Host = "selsarex-rtc.local";
    readonly System.Windows.Window window;
    readonly Microsoft.Web.WebView2.Wpf.WebView2 view = new();
    readonly DeviceClient anchor;
    readonly Func<bool> alive;
    readonly WindowsNativeRtcSession session;
    readonly System.Windows.Threading.DispatcherTimer watch = new() { Interval = TimeSpan.FromMilliseconds(250) };
    CoreWebView2Environment? environment;
    readonly bool video;
    bool viewDisposed, settled;

    public string CallId { get; }
    /// <summary>True from construction until the view is gone and the handoff has settled.</summary>
    public bool IsOpen => !settled;
    public bool IsForeground => !viewDisposed && window.IsActive;
    public bool CanRetireCore => session.NativeOperationsReturned;

    public WindowsRtcHost(System.Windows.Window owner, DeviceClient anchor, string callId, string folder,
        Func<bool> alive, Action uiActivity, VoiceRtcHandoff.Session handoff)
    {
        this.anchor = anchor;
        this.alive = alive;
        CallId = callId;
        video = anchor.ListCalls().Single(x => x.CallId == callId).Video;
        window = new System.Windows.Window { Owner = owner, Title = "SELSAREX — звонок", Width = 480, Height = 640, Content = view, Background = System.Windows.Media.Brushes.Black };
        session = new WindowsNativeRtcSession(anchor, callId, handoff,
            json => view.CoreWebView2?.PostWebMessageAsJson(json), PostGrant, uiActivity, () => Stop(false));
        anchor.CallMediaStopRequested += OnMediaStop;
        // Closing the window is a hang-up; the view itself is disposed only by the handoff drain.
        window.Closing += (_, args) =>
        {
            if (viewDisposed) return;
            args.Cancel = true;
            _ = session.OnPageMessage(DeviceClient.TrustedRtcDocument, "{\"type\":\"rtc.hangup\"}");
        };
        watch.Tick += (_, _) => { if (!alive()) Stop(false); };
        watch.Start();
        window.Show();
        _ = InitializeAsync(folder);
    }

    async Task InitializeAsync(string folder)
    {
        try
        {
            environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(folder, "WebView2Rtc"));
            await view.EnsureCoreWebView2Async(environment);
            if (viewDisposed) return;
            var web = view.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsPasswordAutosaveEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "UI-rtc"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            web.NavigationStarting += (_, args) => { if (args.Uri != DeviceClient.TrustedRtcDocument) args.Cancel = true; };
            web.NewWindowRequested += (_, args) => args.Handled = true;
            web.PermissionRequested += (_, args) =>
            {
                var media = args.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                    video && args.PermissionKind == CoreWebView2PermissionKind.Camera;
                args.State = media && args.Uri.StartsWith("https://" + Host + "/", StringComparison.Ordinal) && alive()
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            web.WebMessageReceived += (_, args) => _ = session.OnPageMessage(args.Source, args.WebMessageAsJson);
            web.Navigate(DeviceClient.TrustedRtcDocument);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Stop(false); }
    }

    /// <summary>The grant goes to the page as a read-only shared buffer, so the key never becomes a .NET string.</summary>
    void PostGrant(ReadOnlyMemory<byte> grant)
    {
        var web = view.CoreWebView2 ?? throw new InvalidOperationException("Окно звонка закрыто");
        using var buffer = environment!.CreateSharedBuffer((ulong)grant.Length);
        using (var stream = buffer.OpenStream()) stream.Write(grant.Span);
        web.PostSharedBufferToScript(buffer, CoreWebView2SharedBufferAccess.ReadOnly, "{\"type\":\"rtc.grant\"}");
    }

    void OnMediaStop(string id)
    {
        if (id == CallId) window.Dispatcher.BeginInvoke(new Action(() => Stop(false)));
    }

    public void Activate() { if (!viewDisposed) window.Activate(); }

    /// <summary>Fire-and-forget stop; never throws.</summary>
    public void Stop(bool retire)
    {
        try { _ = StopAsync(retire); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// <summary>Idempotent: tears the page down through the voice handoff and disposes the view.</summary>
    public async Task<RtcSdkHandoffResult> StopAsync(bool retire)
    {
        watch.Stop();
        var result = await session.StopAsync(() =>
        {
            if (viewDisposed) return;
            viewDisposed = true;
            anchor.CallMediaStopRequested -= OnMediaStop;
            view.Dispose();
            window.Close();
        });
        settled = true;
        return result;
    }
}
