/*
 * Hosts a desktop messenger whose interface is a local web page in WebView2 that talks to native
 * code through JSON web messages. Main handles the self-test, update-installer and
 * notification-open launch modes, keeps a single primary instance through a session-local mutex,
 * and then runs the application. OnStartup builds the window, password vault, auto-lock policy,
 * update session and voice bridge, and then serves page requests in OnWebMessage, which dispatches
 * on the request action and posts back at most one reply. Closures share local state (the current
 * client, passwordEpoch, passwordPending, fileLifetime and the busy flags), so code that resumes
 * after an await can tell whether a lock, close or re-unlock happened meanwhile and drop its stale
 * result. Closing runs in two phases: Closing cancels the first close, awaits teardown and closes
 * again, and Closed releases everything synchronously.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.NativeUpdates;
using Selsarex.Messenger.Updates;
using Selsarex.Messenger.Windows;
using Selsarex.Messenger.WindowsNotifications063;
using Selsarex.Messenger.WindowsVoiceHost061;
using Selsarex.Next.AttachmentSpeed059;
using Selsarex.NotificationNative063.Windows;

/// <summary>
/// Main constructs this application once and runs it. Most runtime state lives in locals that
/// OnStartup's closures capture; fields hold only what OnExit and those closures both need.
/// </summary>
internal class Program : System.Windows.Application
{
    /// <summary>
    /// Being const, it is passed with the same value to voice startup, the notification bridge, the
    /// voice bridge and the clipboard helper.
    /// </summary>
    private const bool OwnerMode = false;
    /// <summary>
    /// Null until the first successful unlock builds one in ReplaceProfileAsync; later unlocks
    /// reuse the same object through UnlockIfCurrent. Async code captures it as an anchor and
    /// compares it again after each await to detect that it was replaced.
    /// </summary>
    private DeviceClient? client;
    /// <summary>
    /// Created early in OnStartup. It is disposed in Closed only when retainRtcCore stays false.
    /// </summary>
    private Selsarex.Messenger.Client.AppPasswordVault? passwordVault;
    /// <summary>
    /// Main passes the event it created as the primary instance. OnStartup wraps it in a pump only
    /// when it is not null.
    /// </summary>
    private readonly NativeNotificationOpenEvent? notificationOpenEvent;
    /// <summary>
    /// Created right after the window is shown. It is disposed both when the window starts closing
    /// and when the application exits.
    /// </summary>
    private NotificationOpenPump? notificationOpenPump;
    /// <summary>
    /// Web defaults mean camelCase names when writing and case-insensitive names when reading. The
    /// same options serve request parsing, reply posting and progress payloads.
    /// </summary>
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    private Program(NativeNotificationOpenEvent? notificationOpenEvent)
        => this.notificationOpenEvent = notificationOpenEvent;

    /// <summary>
    /// Holds the open handle of a file chosen by pickFile until sendSelectedFile consumes it.
    /// ConversationId ties the file to the chat it was picked in, so a send request from any other
    /// chat is refused. Disposing the record closes the stream.
    /// </summary>
    private sealed record SelectedSource(FileStream Stream, string Name, long Length, string ConversationId) : IDisposable
    {
        public void Dispose() => Stream.Dispose();
    }

    /// <summary>
    /// Boxes that the dialog did not show come back as empty strings: setup leaves CurrentPassword
    /// empty, and unlock leaves NewPassword empty.
    /// </summary>
    private sealed record PasswordInput(string CurrentPassword, string NewPassword);

    /// <summary>
    /// Chooses the boxes PromptPassword shows. Setup shows new and repeat, Unlock shows the current
    /// password only, and Change shows all three.
    /// </summary>
    private enum PasswordPurpose { Setup, Unlock, Change }

    /// <summary>
    /// WPF requires the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Runs the self-test synchronously and uses its result as the exit code. No mutex, window
        // or vault is created on this path.
        if (args.Length == 2 && args[0] == "--self-test")
        {
            Environment.ExitCode = RuntimeSelfTest.Run(args[1]).GetAwaiter().GetResult();
            return;
        }

        // Runs before the single-instance check, so an update can be applied while another process
        // holds the mutex.
        if (args.Length == 2 && args[0] == "--apply-update")
        {
            Environment.ExitCode = WindowsUpdates.RunInstallerTicket(args[1]);
            return;
        }

        // A pure notification open must never activate or create the user shell.
        var notificationOpen = NotificationOpen.IsExact(args);
        // Any argument set that is neither the exact notification-open form nor a normal launch
        // exits with code 2 before any mutex or window exists.
        if (!notificationOpen && !NotificationOpen.IsNormal(args))
        {
            Environment.ExitCode = 2;
            return;
        }
        // The mutex is requested as initially owned, and firstInstance is false when another
        // process in the same Local namespace already holds it. The using declaration keeps it
        // held until Main returns, which is after the whole application run.
        using var appMutex = new Mutex(true, @"Local\SELSAREX-Messenger-v03", out var firstInstance);
        if (!firstInstance)
        {
            // A secondary launch from a notification only signals the primary's event and exits
            // with 0 on success or 3 on failure. It never shows UI.
            if (notificationOpen)
            {
                Environment.ExitCode = NativeNotificationOpenEvent.SignalExisting() ? 0 : 3;
                return;
            }
            // A normal second launch shows a notice and returns with the default exit code 0.
            System.Windows.MessageBox.Show("SELSAREX уже запущен. Откройте существующее окно.", "SELSAREX");
            return;
        }

        NativeNotificationOpenEvent? notificationOpenEvent = null;
        try
        {
            // The primary instance creates the named event that later launches signal. Any failure
            // other than OutOfMemoryException ends the process with code 3. The same filter recurs
            // throughout this file, letting out-of-memory escape while every other failure is
            // handled.
            notificationOpenEvent = NativeNotificationOpenEvent.CreatePrimary();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Environment.ExitCode = 3;
            return;
        }
        // Disposes the event only after Run returns, that is, after the dispatcher loop has ended.
        using (notificationOpenEvent)
        {
            new Program(notificationOpenEvent).Run();
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The pump exists only when an open event was passed in, hence the null check.
        notificationOpenPump?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Recovers the request id for an error reply when the full request may not have deserialized.
    /// It returns the top-level numeric "id", or 0 for any failure: bad JSON, a root that is not an
    /// object, a missing property, or a value that is not an Int32. For example, {"id":7} gives 7,
    /// while {"id":"7"} gives 0 because GetInt32 throws on a string.
    /// </summary>
    private static int ExtractId(string value)
    {
        try
        {
            using var document = JsonDocument.Parse(value);
            return document.RootElement.GetProperty("id").GetInt32();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Builds a modal dark dialog in code and returns the entered passwords, or null when the
    /// dialog is cancelled or closed from outside. The opened callback receives the dialog before
    /// ShowDialog blocks, so callers can store it and lock or close paths can close it. ShowDialog
    /// runs a nested message loop, so timers, input handlers and web messages keep running while it
    /// is open.
    /// </summary>
    private static PasswordInput? PromptPassword(System.Windows.Window owner, PasswordPurpose purpose, Action<System.Windows.Window> opened)
    {
        bool setup = purpose == PasswordPurpose.Setup;
        bool change = purpose == PasswordPurpose.Change;
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
        var dialog = new System.Windows.Window
        {
            Title = setup ? "Создать пароль SELSAREX" : change ? "Изменить пароль SELSAREX" : "Вход в SELSAREX",
            Owner = owner,
            Width = 420,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 20)),
            Foreground = System.Windows.Media.Brushes.White,
            Content = panel
        };
        // The explanatory text varies with purpose. For setup it warns that a forgotten password
        // makes this device's data unreadable.
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = setup
                ? "Придумайте пароль приложения. Прежние ключи будут сохранены. Если забыть пароль, открыть данные этого устройства не получится."
                : change ? "Укажите текущий и новый пароль приложения." : "Введите пароль приложения SELSAREX.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        });

        // Each call appends a label and then a box, so the order of the calls below sets the
        // visual order.
        System.Windows.Controls.PasswordBox AddPasswordBox(string label)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = label });
            // MaxLength matches the 256-character upper bound checked on confirm.
            var box = new System.Windows.Controls.PasswordBox
            {
                MaxLength = 256,
                Margin = new System.Windows.Thickness(0, 6, 0, 12),
                Padding = new System.Windows.Thickness(8)
            };
            panel.Children.Add(box);
            return box;
        }

        // Unlock shows only the current box, setup only the new and repeat boxes, and change shows
        // all three.
        var current = setup ? null : AddPasswordBox("Пароль приложения");
        var next = setup || change ? AddPasswordBox("Новый пароль — от 10 до 256 символов") : null;
        var repeated = setup || change ? AddPasswordBox("Повторите новый пароль") : null;
        var error = new System.Windows.Controls.TextBlock
        {
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 90, 80)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(error);
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        panel.Children.Add(buttons);
        var cancel = new System.Windows.Controls.Button
        {
            Content = "Отмена",
            IsCancel = true,
            Padding = new System.Windows.Thickness(14, 8, 14, 8),
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        var confirm = new System.Windows.Controls.Button
        {
            Content = setup ? "Создать пароль" : change ? "Изменить пароль" : "Войти",
            IsDefault = true,
            Padding = new System.Windows.Thickness(14, 8, 14, 8)
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        PasswordInput? result = null;
        confirm.Click += (_, _) =>
        {
            // Missing boxes read as empty strings. They cannot fail the length check because every
            // check is guarded by the box existing.
            var currentText = current?.Password ?? "";
            var nextText = next?.Password ?? "";
            // The 10–256 length range, inclusive, applies to the current password as well as the
            // new one. A 9-character current password is rejected before the vault is ever called,
            // and 256 is accepted. Length counts UTF-16 code units, so a character outside the BMP
            // counts as two.
            if ((current is not null && (currentText.Length < 10 || currentText.Length > 256))
                || (next is not null && (nextText.Length < 10 || nextText.Length > 256)))
            {
                error.Text = "Пароль должен содержать от 10 до 256 символов.";
                return;
            }
            // Compares against the repeat box only when it exists, which is for setup and change.
            if (repeated is not null && nextText != repeated.Password)
            {
                error.Text = "Новые пароли не совпадают.";
                return;
            }
            // The result must be set before DialogResult, because assigning true closes the dialog
            // and makes ShowDialog return true.
            result = new PasswordInput(currentText, nextText);
            dialog.DialogResult = true;
        };
        // Focuses the current-password box, or the new-password box during setup.
        dialog.Loaded += (_, _) => (current ?? next)?.Focus();
        // Must run before ShowDialog, which blocks until the dialog closes.
        opened(dialog);
        // Whether the dialog was confirmed or cancelled, the boxes are cleared after it closes.
        // Any confirmed strings were already copied into result.
        try
        {
            return dialog.ShowDialog() == true ? result : null;
        }
        finally
        {
            current?.Clear();
            next?.Clear();
            repeated?.Clear();
        }
    }

    /// <summary>
    /// Async void, so the outer try/catch below is the only guard on startup failures. Handlers
    /// share the captured locals; nearly all of them run on the UI dispatcher, and the
    /// session-switch handler marshals its lock back onto that dispatcher.
    /// </summary>
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        var title = "SELSAREX";
        var window = new System.Windows.Window
        {
            Title = title,
            Width = 1180,
            Height = 800,
            MinWidth = 380,
            MinHeight = 580,
            Background = System.Windows.Media.Brushes.Black
        };

        var view = new Microsoft.Web.WebView2.Wpf.WebView2();
        bool closed = false;
        // True while a password prompt or an ALARM confirmation is in progress. It blocks a nested
        // unlock and gates several other actions.
        bool passwordPending = false;
        // Incremented on every session revoke and on window close. Operations capture it before an
        // await and give up if it changed.
        long passwordEpoch = 0;
        System.Windows.Window? passwordDialog = null;
        System.Windows.Window? alarmDialog = null;
        // A pending selection was picked while the reply could not be shown, for example because
        // the app locked during the file dialog. It survives the lock and is returned with the
        // next successful unlock.
        SelectedSource? selectedFile = null;
        bool selectedFilePending = false;
        bool sendingFile = false;
        bool savingFile = false;
        // Cancels attachment, call and queued operations. Each revoke replaces the source, so
        // tokens captured before stay cancelled while new work gets a fresh token.
        var fileLifetime = new CancellationTokenSource();
        // closing marks the first, cancelled close attempt, and closePrepared lets the final Close
        // pass straight through the Closing handler.
        bool closing = false;
        bool closePrepared = false;
        Microsoft.Win32.SessionSwitchEventHandler? sessionSwitch = null;
        UpdateManager? updates = null;
        CancellationTokenSource updateLifetime = new();
        AutoLockPolicy? autoLock = null;
        AutoLockSettingsStore? autoLockStore = null;
        System.Windows.Threading.DispatcherTimer? autoLockTimer = null;
        System.Windows.Input.PreProcessInputEventHandler? userInput = null;
        EventHandler? activated = null;
        EventHandler? deactivated = null;
        var alarmHold = new AlarmHoldCoordinator();
        var alarmBiometrics = new WindowsAlarmBiometrics();
        WindowsNotificationSession? notifications = null;
        // Incremented for every new notification session so each session gets a distinct number.
        long notificationGeneration = 0;
        WindowsRtcHost? rtcHost = null;
        NativeUpdateSession? updateSession = null;
        WindowsVoiceUiBridge? voiceBridge = null;
        System.Windows.Threading.DispatcherTimer? voiceTimer = null;
        // Counts in-flight call or session-ending messages, so that voice access reports RTC as
        // busy while they await.
        int voiceCallPreparations = 0;
        // When true, Closed leaves the client and vault undisposed because a call, notification or
        // voice component could still be using them.
        bool retainRtcCore = false;
        window.Content = view;

        // The first close is cancelled so that teardown can be awaited. Work sources are revoked
        // and cancelled first, then the RTC host is stopped, notifications retired, the voice
        // bridge disposed and updates given time, and finally the window is closed again with
        // closePrepared set.
        window.Closing += async (_, args) =>
        {
            if (closePrepared) return;
            args.Cancel = true;
            // Repeated close requests during the awaits below are ignored.
            if (closing) return;
            closing = true;
            notifications?.Revoke();
            fileLifetime.Cancel();
            updateLifetime.Cancel();
            voiceBridge?.Revoke();
            notificationOpenPump?.Dispose();
            if (rtcHost is not null)
            {
                // Copied to a local because the field can be reassigned while the stop is awaited.
                var closingRtc = rtcHost;
                await closingRtc.StopAsync(retire: false);
                // A core that cannot be retired keeps the client and vault alive in Closed.
                retainRtcCore = !closingRtc.CanRetireCore;
            }
            if (notifications is not null) await notifications.RetireAsync();
            // A failure to dispose the voice bridge is treated the same way, so the core is
            // retained.
            try { if (voiceBridge is not null) await voiceBridge.DisposeAsync(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { retainRtcCore = true; }
            if (updates is not null)
            {
                // The deadline cancels the token and also bounds the wait through WaitAsync, so
                // closing continues after 5 seconds even if the preparation ignores its token. All
                // non-OOM failures are ignored.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await WindowsUpdates.PrepareOnExitAsync(updates, deadline.Token).WaitAsync(deadline.Token); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
            }
            closePrepared = true;
            // Skipped if the window has already closed by some other path.
            if (!closed) window.Close();
        };
        // Runs after the window is gone and releases everything synchronously. It bumps
        // passwordEpoch so that any awaiting operation sees its session invalidated.
        window.Closed += (_, _) =>
        {
            closed = true;
            notifications?.Revoke();
            // Notification operations still running also force the core to be retained.
            if (notifications is { ActiveOperations: > 0 }) retainRtcCore = true;
            voiceTimer?.Stop();
            voiceBridge?.Revoke();
            passwordEpoch++;
            rtcHost?.Stop(retire: false);
            fileLifetime.Cancel();
            // Disposed here without replacement, unlike in RevokeSessionOperations.
            fileLifetime.Dispose();
            alarmHold.Dispose();
            alarmBiometrics.Dispose();
            autoLockTimer?.Stop();
            // Static event sources such as InputManager and SystemEvents are unsubscribed so they
            // stop calling into the closed window.
            if (userInput is not null)
                System.Windows.Input.InputManager.Current.PreProcessInput -= userInput;
            if (activated is not null) this.Activated -= activated;
            if (deactivated is not null) this.Deactivated -= deactivated;
            updateLifetime.Cancel();
            updateSession?.Dispose();
            updates?.Dispose();
            if (sessionSwitch is not null) Microsoft.Win32.SystemEvents.SessionSwitch -= sessionSwitch;
            passwordDialog?.Close();
            alarmDialog?.Close();
            selectedFile?.Dispose();
            selectedFile = null;
            // The client and vault are disposed only when no retained component may still need
            // them.
            if (!retainRtcCore)
            {
                client?.Dispose();
                passwordVault?.Dispose();
            }
            view.Dispose();
        };

        // Present before touching protected files or WebView2.
        window.Show();
        // Signals from secondary notification launches are marshalled onto the dispatcher. There
        // the window is restored if minimized and brought to the front, unless it is closing or
        // closed.
        if (notificationOpenEvent is not null)
            notificationOpenPump = new NotificationOpenPump(
                notificationOpenEvent,
                action => window.Dispatcher.BeginInvoke(action),
                () => { if (!closed && !closing) { if (window.WindowState == System.Windows.WindowState.Minimized) window.WindowState = System.Windows.WindowState.Normal; window.Show(); window.Activate(); } });

        try
        {
            // Per-user data folder. CreateDirectory does nothing if it already exists.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SELSAREX-Messenger");
            Directory.CreateDirectory(folder);
            var voiceStartup = WindowsVoiceStartup.Open(OwnerMode, folder);

            passwordVault = new Selsarex.Messenger.Client.AppPasswordVault(
                new WindowsVault(folder),
                "SELSAREX-Messenger");
            NotificationNativeBridge? bridge = null;
            CoreWebView2? web = null;
            // The saved auto-lock settings seed the policy. The store is kept so setAutoLock can
            // persist changes.
            autoLockStore = WindowsAutoLock.Create(folder, "SELSAREX-Messenger");
            autoLock = new AutoLockPolicy(autoLockStore.Load());
            // Reports to the update session what the app is doing. It returns the type's default
            // value whenever the app is locked, closing, prompting for a password, backgrounded,
            // retaining the core or has a busy voice bridge. Otherwise it maps the call states,
            // whether an RTC window is open, and a transfer count from 0 to 2 built from the
            // sending and saving flags.
            NativeUpdateActivity ActivityForUpdate()
            {
                bool busy = retainRtcCore || (voiceBridge?.Busy ?? false);
                if (busy || closed || passwordPending || client is null || client.IsLocked || !passwordVault!.IsUnlocked || autoLock!.IsBackground) return default;
                var calls = client.ListCalls();
                return NativeUpdateActivityMapper.Read(
                    calls.Select(static call => call.State),
                    rtcHost?.IsOpen ?? false,
                    (sendingFile ? 1 : 0) + (savingFile ? 1 : 0));
            }
            // Releases the picked file handle and forgets any pending selection.
            void ClearSelectedFile()
            {
                selectedFile?.Dispose();
                selectedFile = null;
                selectedFilePending = false;
            }
            // Invalidates everything tied to the current unlocked session: it bumps the epoch,
            // stops RTC, cancels and replaces fileLifetime, and cancels ALARM holds and biometric
            // checks. Closing passwordDialog makes its ShowDialog return without a result, so the
            // unlock or change flow fails as cancelled. Backgrounding passes false to keep the
            // notification selection.
            void RevokeSessionOperations(bool revokeNotificationSelection = true)
            {
                if (revokeNotificationSelection) notifications?.Revoke();
                voiceBridge?.Revoke();
                updateSession!.Reset();
                passwordEpoch++;
                rtcHost?.Stop(retire: false);
                fileLifetime.Cancel();
                fileLifetime.Dispose();
                fileLifetime = new CancellationTokenSource();
                alarmHold.CancelAll();
                alarmBiometrics.Cancel();
                passwordDialog?.Close();
                alarmDialog?.Close();
            }
            // Locks the client and vault after revoking session work. A pending file selection is
            // kept so the next unlock can return it. The page's lock hook is called unless notify
            // is false, which the logout path uses.
            void Lock(bool notify = true)
            {
                RevokeSessionOperations();
                client?.Lock();
                passwordVault!.Lock();
                if (!selectedFilePending)
                {
                    selectedFile?.Dispose(); selectedFile = null;
                }
                if (notify && !closed) _ = web!.ExecuteScriptAsync("window.lockNativeUi?.()");
            }
            // Acts only when an unlocked client exists. Whether the timeout has passed is up to
            // the policy.
            void LockIfDue()
            {
                if (client is not null && !client.IsLocked && autoLock!.ShouldLock()) Lock();
            }
            // Precondition for every attachment action. The chat must be listed, be in the "ready"
            // state and not be saved, and the client must permit attachment work now. Failures
            // surface as InvalidOperationException messages in the reply.
            void ReadyChatTarget(string cid)
            {
                if (client is null || client.IsLocked || !passwordVault!.IsUnlocked
                    || !client.ListChats().Any(c => c.ConversationId == cid && c.State == "ready" && !c.IsSaved))
                    throw new InvalidOperationException("Откройте подготовленный чат SELSAREX и подтвердите ключи собеседника.");
                client.EnsureAttachmentMediaPriorityAllowed();
            }
            // Finds the first ready, non-saved chat, in ListChats order, whose local messages
            // contain a file message with this id, loading each chat's messages until one matches.
            // It then applies the full ReadyChatTarget check to that chat.
            string ReadyAttachmentTarget(string id)
            {
                if (client is null || client.IsLocked)
                    throw new InvalidOperationException("Сначала войдите в приложение.");
                var cid = client.ListChats()
                    .Where(c => c.State == "ready" && !c.IsSaved)
                    .FirstOrDefault(c => client.LocalMessages(c.ConversationId).Any(m => m.MessageId == id && m.Kind == "file"))
                    ?.ConversationId ?? throw new InvalidOperationException("Вложение больше недоступно.");
                ReadyChatTarget(cid);
                return cid;
            }
            // True only if nothing changed since the operation captured its anchor: the window is
            // open, the token is live, the epoch and client object are the same, publishing is
            // still allowed at the captured visibility, the vault is unlocked and the chat is
            // still ready. An exception while listing chats counts as not alive.
            bool UiAlive(DeviceClient anchor, string cid, long epoch, long visibility, CancellationToken token)
            {
                if (closed || token.IsCancellationRequested || passwordEpoch != epoch || client != anchor
                    || !anchor.CanPublishUi(visibility) || !passwordVault!.IsUnlocked) return false;
                try
                {
                    return anchor.ListChats().Any(c => c.ConversationId == cid && c.State == "ready" && !c.IsSaved);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
            }
            // Fingerprints the set of ALARM-marked chats. The ids are sorted ordinally, joined
            // with newlines and hashed with SHA-256 into 64 uppercase hex characters. Sorting
            // makes the result independent of list order, and any change to the marked set changes
            // the hash, so a hold armed for one set fails once the set differs.
            string AlarmMarks()
                => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    string.Join("\n", client!.ListAlarmChats().Order(StringComparer.Ordinal)))));
            // Builds a fresh client after the first unlock. Notifications are retired first so the
            // old session stops before the new one starts. The client field is assigned only after
            // storage and foreground state are configured. If any later step throws, the new
            // client is disposed and client no longer points at it.
            async Task ReplaceProfileAsync()
            {
                if (notifications is not null) await notifications.RetireAsync();
                // SELSAREX_DEV_SERVER points the client at a development server; DeviceClient
                // itself accepts only plain http on a loopback address there.
                var devServer = Environment.GetEnvironmentVariable("SELSAREX_DEV_SERVER");
                // An empty or unset variable means no override. A malformed URI throws here,
                // before the try, so no client has been created.
                var next = new DeviceClient(passwordVault!, string.IsNullOrEmpty(devServer) ? null : new Uri(devServer));
                try
                {
                    next.ConfigureAttachmentStorage(folder);
                    // The new client starts with the foreground flag matching the current window
                    // and policy state.
                    next.SetMessagingWaitNativeForeground(autoLock is not null && !autoLock.IsBackground && window.IsActive);
                    client = next;
                    notifications = new WindowsNotificationSession(next, ++notificationGeneration,
                        new WindowsGenericNotificationSink(WindowsNotificationApplication.Messenger));
                    // The bridge that handles all other page actions is rebuilt around the new
                    // client and notification session.
                    bridge = new NotificationNativeBridge(next, OwnerMode, updates, notifications);
                    updateSession!.Reset();
                    voiceBridge?.Refresh();
                    // Passing true resets the notification selection for the new session.
                    PublishNotificationUi(true);
                }
                catch { if (client == next) client = null; next.Dispose(); throw; }
            }
            // Wraps a Progress, created on the UI thread and so posting through its
            // synchronization context, in a coalescer. The coalescer gets stamps built from the
            // four progress fields and a predicate that stays true until the token is cancelled.
            // Each report is checked with UiAlive when it arrives and again on the dispatcher just
            // before the script runs, because state can change between the two.
            IProgress<AttachmentTransferProgress> TransferProgress(
                DeviceClient anchor, string cid, long epoch, long visibility,
                CancellationToken token)
                => new AttachmentProgressCoalescer<AttachmentTransferProgress>(
                    new Progress<AttachmentTransferProgress>(progress =>
                    {
                        if (!UiAlive(anchor, cid, epoch, visibility, token)) return;
                        // Progress is best effort, so script failures are swallowed.
                        _ = window.Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                if (UiAlive(anchor, cid, epoch, visibility, token))
                                    await web!.ExecuteScriptAsync("window.nativeTransferProgress?.(" +
                                        JsonSerializer.Serialize(new {
                                            transferId = progress.TransferId,
                                            stage = progress.Stage,
                                            bytesProcessed = progress.BytesProcessed,
                                            totalBytes = progress.TotalBytes,
                                            conversationId = cid
                                        }, json) + ")");
                            }
                            catch (Exception exception) when (exception is not OutOfMemoryException) { }
                        });
                    }),
                    static p => new Selsarex.Next.AttachmentSpeed059.ProgressStamp(
                        p.TransferId, p.Stage, p.BytesProcessed, p.TotalBytes),
                    () => !token.IsCancellationRequested);
            // Hides the whole web view before the ALARM purge. It becomes visible again only if
            // the page confirms within 2 seconds that it shows the committed ALARM state; on a
            // timeout, an error or any other answer it stays hidden. ExecuteScriptAsync returns
            // JSON, so a boolean true arrives as the string "true".
            async Task HidePrivacyViewAsync()
            {
                var privacyView = view ?? throw new InvalidOperationException();
                var current = web ?? throw new InvalidOperationException();
                privacyView.Visibility = System.Windows.Visibility.Hidden;
                try
                {
                    if (await current.ExecuteScriptAsync("window.alarmCommittedUi?.()===true").WaitAsync(TimeSpan.FromSeconds(2)) == "true" && !closed)
                        privacyView.Visibility = System.Windows.Visibility.Visible;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
            }
            // The access callback tells the voice bridge who owns media now. RTC counts as busy
            // when call preparations are counted, an RTC window is open, or any call is not in one
            // of the listed end states. If the check throws, RTC is reported busy.
            voiceBridge = new WindowsVoiceUiBridge(
                OwnerMode, voiceStartup, window, () =>
                {
                    var current = client;
                    bool rtc = (voiceCallPreparations > 0) || (rtcHost?.IsOpen ?? false);
                    if (current is not null)
                        try
                        {
                            current.EnsureAttachmentMediaPriorityAllowed();
                            rtc |= current.ListCalls().Any(c => c.State is not ("ended" or "rejected" or "missed" or "expired" or "revoked" or "failed"));
                        }
                        catch (Exception exception) when (exception is not OutOfMemoryException) { rtc = true; }
                    // The arguments are the client, the epoch, whether the session is unlocked
                    // with no prompt pending, whether the app is visible in the foreground,
                    // whether it is active, whether it is closing, and the RTC flag.
                    return new VoiceHostAccess(current, passwordEpoch,
                        current is not null && !current.IsLocked && passwordVault!.IsUnlocked && !passwordPending,
                        !closed && !closing && !autoLock!.IsBackground, window.IsActive, closed | closing, rtc);
                });
            // Polls the bridge every 100 ms. Window activation and deactivation also refresh it at
            // once.
            voiceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            voiceTimer.Tick += (_, _) => voiceBridge?.Refresh();
            voiceTimer.Start(); window.Activated += (_, _) => { voiceBridge?.Refresh(); PublishNotificationUi(); };
            window.Deactivated += (_, _) => { voiceBridge?.Refresh(); notifications?.Suspend(); };
            // Every processing/update busy decision follows UI dispatcher FIFO.
            updateSession = new NativeUpdateSession(
                (action, cancellationToken) => window.Dispatcher
                    .InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal, cancellationToken).Task,
                ActivityForUpdate);
            try
            {
                // The shutdown callback sets closePrepared first, so the Closing handler lets the
                // window close without its teardown pass. Checks start without being awaited. If
                // creation fails, updates stays null and the app runs without them.
                updates = WindowsUpdates.Create(window, () => { closePrepared = true; Shutdown(); },
                    updateSession.CanInstallOnUiThread, updateSession);
                WindowsUpdates.RunChecksAsync(updates, updateSession, updateLifetime.Token);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { updates = null; }
            // needsSetup tells the page whether to offer password creation instead of unlock.
            object LockedState() => new { applicationLocked = true, needsSetup = !passwordVault!.HasPassword };
            // WebView2 keeps its profile inside the app's own data folder.
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(folder, "WebView2"));
            await view.EnsureCoreWebView2Async(environment);

            web = view.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsPasswordAutosaveEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            web.Settings.AreDefaultContextMenusEnabled = false;

            // Fixed virtual origin; no external web page and no devtools.
            web.SetVirtualHostNameToFolderMapping(
                "selsarex.local",
                Path.Combine(AppContext.BaseDirectory, "UI"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Cancels any navigation whose URI does not start, ordinally and case-sensitively,
            // with the mapped local origin.
            web.NavigationStarting += (_, args) =>
            {
                if (!args.Uri.StartsWith("https://selsarex.local/", StringComparison.Ordinal))
                    args.Cancel = true;
            };
            // Marking the request handled without supplying a window means no new window opens.
            web.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
            };
            web.PermissionRequested += (_, args) =>
            {
                // Deny permission prompts by default.
                args.State = CoreWebView2PermissionState.Deny;
            };

            // Minimizing counts as going to the background. Restoring counts as the foreground
            // only while the window is active.
            window.StateChanged += (_, _) =>
            {
                if (window.WindowState == System.Windows.WindowState.Minimized)
                    AppBackground();
                else if (window.IsActive) AppForeground();
            };
            // Application-level activation handlers are stored so Closed can unsubscribe them.
            activated = (_, _) => AppForeground();
            deactivated = (_, _) => AppBackground();
            this.Activated += activated;
            this.Deactivated += deactivated;
            // Every mouse, keyboard and touch input in the process, including input to dialogs,
            // counts as activity before routing. The lock check follows at once, so an already
            // expired timeout still locks on that input.
            userInput = (_, args) =>
            {
                var input = args.StagingItem.Input;
                if (input is System.Windows.Input.MouseEventArgs or System.Windows.Input.KeyboardEventArgs or System.Windows.Input.TouchEventArgs)
                {
                    autoLock!.Activity();
                    LockIfDue();
                }
            };
            System.Windows.Input.InputManager.Current.PreProcessInput += userInput;
            // Every second, it checks the auto-lock and republishes update activity.
            autoLockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            autoLockTimer.Tick += (_, _) => { LockIfDue(); _ = updateSession!.PublishAsync(); };
            autoLockTimer.Start();
            // SystemEvents can raise this away from the UI thread. Notifications are revoked at
            // once, and the lock is queued to the dispatcher unless the window is closed or the
            // dispatcher is shutting down. Both a workstation lock and a logoff lock the app.
            sessionSwitch = (_, args) =>
            {
                if (args.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock
                    or Microsoft.Win32.SessionSwitchReason.SessionLogoff)
                {
                    notifications?.Revoke();
                    if (!closed && !window.Dispatcher.HasShutdownStarted)
                        window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!closed) Lock();
                        }));
                }
            };
            Microsoft.Win32.SystemEvents.SessionSwitch += sessionSwitch;

            // Given to the RTC host as its activity callback, so activity in a call window also
            // counts against the timeout.
            void UiActivity()
            {
                AppForeground();
                autoLock!.Activity();
                LockIfDue();
            }

            // Notifications are suspended at once, but the rest is queued through BeginInvoke. By
            // the time it runs, IsActive reflects any activation queued after the deactivation,
            // such as focus moving between this app's own windows or to the call window. Only when
            // neither this window nor the RTC host is in the foreground are session operations
            // revoked and the lock checked.
            void AppBackground()
            {
                notifications?.Suspend();
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (closed) return;
                    if (window.IsActive || (rtcHost?.IsForeground ?? false))
                    {
                        AppForeground();
                        return;
                    }
                    client?.SetMessagingWaitNativeForeground(false);
                    autoLock!.Background();
                    RevokeSessionOperations(revokeNotificationSelection: false);
                    LockIfDue();
                }));
            }
            void AppForeground()
            { client?.SetMessagingWaitNativeForeground(true); autoLock!.Foreground(); LockIfDue(); PublishNotificationUi(); }
            // Publishes three flags plus the reset option: whether the session is unlocked with no
            // prompt pending, whether the window is visible and active, and whether it is closing.
            void PublishNotificationUi(bool resetSelection = false) => notifications?.PublishUi(
                client is { IsLocked: false } && passwordVault!.IsUnlocked && !passwordPending,
                !closed && !closing && !autoLock!.IsBackground && window.IsActive,
                closed || closing, resetSelection);

            // Accepts messages only from the exact local index page. Before dispatch it refreshes
            // the lock, voice and notification state. Any InvalidOperationException message
            // reaches the page as the error text, and other failures get a generic message. One
            // reply is posted at the end unless the window has closed.
            async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
            {
                if (args.Source != "https://selsarex.local/index.html") return;
                var value = args.WebMessageAsJson;
                // Set only when the counter was raised, so the outer finally decrements it exactly
                // once.
                bool voiceCallSdkPrepared = false;
                NativeReply reply = default!;
                try
                {
                    try
                    {
                        // A null or malformed request ends in the catch below, which recovers the
                        // id with ExtractId.
                        var request = JsonSerializer.Deserialize<NativeRequest>(value, json) ?? throw new JsonException();
                        LockIfDue();
                        voiceBridge?.Refresh();
                        PublishNotificationUi();
                        var action = request.Action;
                        // Call actions and session-ending actions first take media away from voice
                        // recording. The counter is raised before the awaits, so voice access sees
                        // RTC as busy the whole time. Session-ending actions use a full cancel and
                        // revoke notifications; call actions use the call-specific cancel.
                        if (action == "startCall" || action == "acceptCall"
                            || action == "openRtcCall" || action == "logout" || action == "eraseLocal"
                            || action == "alarmComplete")
                        {
                            if (action is "logout" or "eraseLocal" or "alarmComplete") notifications?.Revoke();
                            voiceCallPreparations++;
                            voiceCallSdkPrepared = true;
                            voiceBridge?.Refresh();
                            var currentVoice = voiceBridge;
                            if (currentVoice is not null)
                            {
                                if (action is "logout" or "eraseLocal" or "alarmComplete") await currentVoice.CancelAsync();
                                else await currentVoice.CancelForCallAsync();
                            }
                            voiceBridge?.Refresh();
                            // Session-ending actions also stop the RTC host and fail with an
                            // InvalidOperationException unless it confirms that the core can be
                            // retired.
                            if (action is "logout" or "eraseLocal" or "alarmComplete" && rtcHost is not null)
                            {
                                var coreToRetire = rtcHost;
                                await coreToRetire.StopAsync(retire: false);
                                if (!coreToRetire.CanRetireCore)
                                    throw new InvalidOperationException("Возврат операций звонка не подтверждён. Закройте предварительную версию.");
                            }
                        }
                        // Both ALARM steps revoke the voice bridge and notifications before any
                        // other ALARM work.
                        if (action == "alarmStart" || action == "alarmComplete")
                        {
                            voiceBridge?.Revoke();
                            notifications?.Revoke();
                        }
                        // Returns the locked placeholder when there is no client or it is locked.
                        // Otherwise it returns the client's local state.
                        if (action == "ready")
                        {
                            reply = new NativeReply(request.Id, true, new
                            {
                                applicationLocked = false,
                                platform = "windows-x64",
                                version = Selsarex.Messenger.ReleaseBuild063.ProductReleaseInfo.DisplayVersion,
                                nativeCryptoAvailable = client?.NativeCryptoAvailable ?? false,
                                state = client is null || client.IsLocked ? LockedState() : client.LocalState(false, true)
                            }, null, null, null);
                        }
                        else if (action == "openRtcCall")
                        {
                            // Requires an unlocked, foreground session with no prompt pending. The
                            // anchor, epoch and visibility are captured before the work is queued,
                            // because the queued action may run later.
                            if (client is null || client.IsLocked || !passwordVault!.IsUnlocked || passwordPending || autoLock!.IsBackground)
                                throw new InvalidOperationException("Сначала откройте SELSAREX и примите звонок.");
                            var id = request.Payload.GetProperty("callId").GetString() ?? "";
                            var anchor = client;
                            var epoch = passwordEpoch;
                            var visibility = anchor.CaptureUiVisibility();
                            await updateSession!.CallAsync(async ct =>
                            {
                                // If the same call already has an open host it is only brought
                                // forward. Otherwise the previous host is stopped first.
                                if (rtcHost is { IsOpen: true } current && current.CallId == id) current.Activate();
                                else
                                {
                                    var previous = rtcHost;
                                    // A stop result whose Verified is false aborts the open.
                                    if (previous is not null && (await previous.StopAsync(retire: false)).Verified == false)
                                        throw new InvalidOperationException("Возврат ресурсов предыдущего звонка не подтверждён.");
                                    ct.ThrowIfCancellationRequested();
                                    // Everything is rechecked after the await, and any change
                                    // cancels the open.
                                    if (closed || closing || client != anchor || epoch != passwordEpoch
                                        || anchor.IsLocked || !passwordVault!.IsUnlocked
                                        || passwordPending || autoLock!.IsBackground
                                        || !anchor.CanPublishUi(visibility)) throw new OperationCanceledException();
                                    // Another host may have opened while the previous one was
                                    // stopping.
                                    if (rtcHost != previous && rtcHost is { IsOpen: true })
                                        throw new InvalidOperationException("Другое окно звонка уже открыто.");
                                    // The call must be accepted. SingleOrDefault also throws if
                                    // more than one entry matches the id.
                                    var call = anchor.ListCalls().SingleOrDefault(c => c.CallId == id && c.State == "accepted")
                                        ?? throw new InvalidOperationException("Дождитесь принятия звонка.");
                                    var handoff = (voiceBridge ?? throw new InvalidOperationException("Модуль media недоступен.")).BeginRtc(id, call.ConversationId, epoch);
                                    try
                                    {
                                        // If the host cannot be constructed, the media handoff is
                                        // failed with a code before rethrowing, so the voice
                                        // bridge is not left waiting.
                                        rtcHost = new WindowsRtcHost(window, anchor, id, folder,
                                            () => !closed && client == anchor && epoch == passwordEpoch
                                                && !anchor.IsLocked && passwordVault!.IsUnlocked && !autoLock!.IsBackground,
                                            UiActivity, handoff);
                                    }
                                    catch { handoff.Fail("RTC_SDK_HANDOFF_FAILED"); throw; }
                                }
                                return true;
                            }, fileLifetime.Token);
                            // Carries the captured visibility, so the final check turns the reply
                            // into a failure if the session changed meanwhile.
                            reply = new NativeReply(request.Id, true, new { opened = true }, null, visibility, null);
                        }
                        else if (action == "biometricStatus")
                            reply = new NativeReply(request.Id, true, new { available = false, enabled = false, enrolled = false, reason = "В этой версии Windows вход по биометрии пока недоступен. Используйте пароль SELSAREX." }, null, null, null);
                        else if (action is "enableBiometric" or "disableBiometric" or "unlockBiometric")
                            throw new InvalidOperationException("Защищённый биометрический вход Windows пока не поддерживается. Используйте пароль SELSAREX.");
                        else if (action == "alarmBiometricStatus")
                        {
                            // Login biometrics just above always report unavailable or throw.
                            // ALARM instead asks the platform for real availability.
                            var availability = await alarmBiometrics.AvailabilityAsync();
                            reply = new NativeReply(request.Id, true,
                                new { available = availability.Available, reason = availability.Reason }, null, null, null);
                        }
                        else if (action == "alarmStart")
                        {
                            // Cancels earlier holds, so only the hold started here stays armed.
                            // Starting requires at least one marked chat and no prompt pending.
                            // The hold is bound to the epoch, the current visibility and the marks
                            // hash, and the page receives its id and hold delay.
                            alarmHold.CancelAll();
                            if (client is null || client.IsLocked || !passwordVault!.IsUnlocked
                                || client.ListAlarmChats().Count == 0)
                                reply = new NativeReply(request.Id, true,
                                    new { started = false, message = "Сначала отметьте чаты в их меню." }, null, null, null);
                            else if (passwordPending)
                                reply = new NativeReply(request.Id, true,
                                    new { started = false, message = "Сначала завершите подтверждение входа." }, null, null, null);
                            else
                                reply = new NativeReply(request.Id, true,
                                    new
                                    {
                                        started = true, delayMilliseconds = AlarmHoldCoordinator.HoldMilliseconds,
                                        armId = alarmHold.Start(passwordEpoch, client.CaptureUiVisibility(), AlarmMarks())
                                    }, null, null, null);
                        }
                        else if (action == "alarmCancel")
                            reply = new NativeReply(request.Id, true,
                                new { cancelled = alarmHold.Cancel(request.Payload.GetProperty("armId").GetString() ?? "") }, null, null, null);
                        else if (action == "alarmComplete")
                        {
                            // The id is kept before the long confirmation; the outcome object is
                            // always returned as a successful reply.
                            var confirmationId = request.Id;
                            var outcome = await AuthorizeAndPurgeAlarmAsync(
                                request.Payload.GetProperty("armId").GetString() ?? "");
                            reply = new NativeReply(confirmationId, true, outcome, null, null, null);
                        }
                        else if (action == "autoLockStatus")
                            reply = new NativeReply(request.Id, true,
                                new { timeoutSeconds = autoLock!.Settings.TimeoutSeconds,
                                    availableSeconds = AutoLockSettings.AllowedTimeoutSeconds }, null, null, null);
                        else if (action == "setAutoLock")
                        {
                            if (client is null || client.IsLocked || !passwordVault!.IsUnlocked)
                                throw new InvalidOperationException("Сначала войдите в приложение.");
                            // A value that is not an Int32 throws and produces the generic error.
                            var timeout = request.Payload.GetProperty("timeoutSeconds").GetInt32();
                            var values = new AutoLockSettings(timeout);
                            // Validated before anything is saved. The value is persisted, then
                            // applied, then an immediate lock follows if the new timeout has
                            // already passed.
                            values.Validate();
                            autoLockStore!.Save(values); autoLock!.SetTimeoutSeconds(timeout); LockIfDue();
                            reply = new NativeReply(request.Id, true,
                                new { timeoutSeconds = autoLock.Settings.TimeoutSeconds }, null, null, null);
                        }
                        else if (action == "uiActivity")
                        {
                            // Page-reported activity resets the timer just like native input does.
                            autoLock!.Activity(); LockIfDue();
                            reply = new NativeReply(request.Id, true, new { }, null, null, null);
                        }
                        else if (action == "refreshState" && client is null)
                            reply = new NativeReply(request.Id, true, LockedState(), null, null, null);
                        else if (action == "lock")
                        { Lock(); if (voiceBridge is not null) await voiceBridge.CancelAsync(); if (rtcHost is not null) await rtcHost.StopAsync(retire: false); reply = new NativeReply(request.Id, true, new { locked = true }, null, null, null); }
                        else if (action == "unlock")
                        {
                            // Only one unlock may run at a time. Holds, notifications and voice
                            // access are revoked before the prompt, and the epoch is captured to
                            // detect a lock during it.
                            if (passwordPending) throw new InvalidOperationException("Ввод пароля уже открыт.");
                            alarmHold.CancelAll(); notifications?.Revoke();
                            voiceBridge?.Revoke(); passwordPending = true; var epoch = passwordEpoch;
                            try
                            {
                                try
                                {
                                    // An already unlocked session is locked first, so the prompt
                                    // always runs against a locked session.
                                    if (client is not null && !client.IsLocked) { client.Lock(); passwordVault!.Lock(); }
                                    // Captured before the prompt. UnlockIfCurrent later rejects
                                    // the ticket if the session changed in between.
                                    var unlockTicket = client?.CaptureUnlockTicket();
                                    var setup = !passwordVault!.HasPassword;
                                    var input = PromptPassword(window,
                                        setup ? PasswordPurpose.Setup : PasswordPurpose.Unlock,
                                        dialog => passwordDialog = dialog); passwordDialog = null;
                                    if (input is null) throw new InvalidOperationException("Ввод пароля отменён.");
                                    // Password work runs on the thread pool to keep the UI
                                    // responsive. A wrong password becomes an
                                    // InvalidOperationException message.
                                    await Task.Run(() =>
                                    {
                                        if (setup) passwordVault!.SetPassword(input.NewPassword);
                                        else if (!passwordVault!.Unlock(input.CurrentPassword))
                                            throw new InvalidOperationException("Неверный пароль приложения.");
                                    });
                                    // If the window closed meanwhile there is no reply at all. A
                                    // lock or a move to the background during the prompt fails the
                                    // unlock.
                                    if (closed) return; if (epoch != passwordEpoch || autoLock!.IsBackground) throw new InvalidOperationException("Приложение заблокировано. Введите пароль заново.");
                                    // The first unlock builds the client. Later unlocks reuse it
                                    // with the captured ticket.
                                    if (client is null) await ReplaceProfileAsync();
                                    else client.UnlockIfCurrent(unlockTicket ?? throw new InvalidOperationException("Запрос входа устарел."));
                                    // Restart the full inactivity window after a fresh unlock.
                                    autoLock.ResetAfterUnlock();
                                    // A file picked while the reply could not be shown is returned
                                    // now, and the pending flag is then cleared.
                                    object? selected = selectedFilePending && selectedFile is { } s
                                        ? new { name = s.Name, length = s.Length, conversationId = s.ConversationId } : null;
                                    reply = new NativeReply(request.Id, true, new { state = client!.LocalState(false, true), selectedFile = selected }, null, null, null);
                                    selectedFilePending = false;
                                }
                                catch
                                {
                                    // Any failure leaves both client and vault locked. The finally
                                    // clears the prompt state and republishes notifications with a
                                    // reset selection.
                                    client?.Lock(); passwordVault!.Lock(); throw;
                                }
                            }
                            finally { passwordDialog = null; passwordPending = false; PublishNotificationUi(true); }
                        }
                        else if (action == "changeAppPassword")
                        {
                            // Requires an unlocked session with no prompt pending. The epoch is
                            // captured to detect a lock during the dialog.
                            if (passwordPending || client is null || client.IsLocked || !passwordVault!.IsUnlocked)
                                throw new InvalidOperationException("Сначала войдите в приложение.");
                            notifications?.Revoke();
                            voiceBridge?.Revoke(); passwordPending = true; var epoch = passwordEpoch;
                            try
                            {
                                var input = PromptPassword(window, PasswordPurpose.Change,
                                    dialog => passwordDialog = dialog); passwordDialog = null;
                                if (input is null) throw new InvalidOperationException("Изменение пароля отменено.");
                                // Rechecked after the modal dialog, before the vault is touched.
                                if (epoch != passwordEpoch || client.IsLocked || !passwordVault.IsUnlocked)
                                    throw new InvalidOperationException("Приложение заблокировано. Повторите действие.");
                                // A wrong current password is reported by the vault itself; it is
                                // not checked in this method.
                                await Task.Run(() => passwordVault!.ChangePassword(input.CurrentPassword, input.NewPassword));
                                // If a lock happened during the change, the app is locked again
                                // and the reply says the password changed.
                                if (epoch != passwordEpoch || client!.IsLocked) { Lock(); throw new InvalidOperationException("Пароль изменён; приложение заблокировано."); }
                                reply = new NativeReply(request.Id, true, new { changed = true }, null, null, null);
                            }
                            finally { passwordDialog = null; passwordPending = false; PublishNotificationUi(true); }
                        }
                        else if (Selsarex.Messenger.Windows.WindowsVoiceUiBridge.Handles(action))
                        {
                            // Without a bridge, only the capabilities query is answered, with
                            // available false; every other voice action fails.
                            if (voiceBridge is null)
                            {
                                if (action != "voiceCapabilities")
                                    throw new InvalidOperationException("Голосовые сообщения сейчас недоступны. Перезапустите предварительную версию и повторите действие.");
                                reply = new NativeReply(request.Id, true, new { version = 1, available = false }, null, null, null);
                            }
                            else
                            {
                                long? visibility = client?.CaptureUiVisibility();
                                object? result;
                                if (action is "voiceSend")
                                {
                                    // Voice sending shares the sendingFile flag with file
                                    // transfers, so a voice send and a file send never overlap. It
                                    // is queued through the update session like other attachments.
                                    if (sendingFile) throw new InvalidOperationException("Дождитесь текущей передачи файла.");
                                    sendingFile = true;
                                    try
                                    {
                                        result = await updateSession!.AttachmentAsync(ct => voiceBridge!.HandleAsync(request.Action, request.Payload), fileLifetime.Token);
                                    }
                                    finally { sendingFile = false; }
                                }
                                else
                                {
                                    result = await voiceBridge.HandleAsync(request.Action, request.Payload);
                                }
                                // The capabilities reply carries no visibility, so the final check
                                // never rewrites it.
                                reply = new NativeReply(request.Id, true, result, null,
                                    action == "voiceCapabilities" ? null : visibility, null);
                            }
                        }
                        else if (action == "messageActionCapabilities")
                        {
                            // Same preconditions as opening a call; the reply is tagged with the
                            // current visibility.
                            if (client is null || client.IsLocked || !passwordVault!.IsUnlocked || passwordPending || autoLock!.IsBackground)
                                throw new InvalidOperationException("Сначала откройте SELSAREX для переписки.");
                            reply = new NativeReply(request.Id, true,
                                client.MessageActionCapabilities(nativeClipboardAvailable: true), null, client.CaptureUiVisibility(), null);
                        }
                        else if (action == "copyMessageText")
                        {
                            var anchor = client ?? throw new InvalidOperationException("Сначала войдите в приложение.");
                            // The helper copies under a liveness predicate using the WPF clipboard
                            // and returns the visibility used to tag the reply.
                            var visibility = NativeMessageClipboard.Copy(
                                anchor, OwnerMode, request.Payload,
                                () => !closed && client == anchor && passwordVault!.IsUnlocked && !passwordPending && !autoLock!.IsBackground,
                                System.Windows.Clipboard.SetText);
                            reply = new NativeReply(request.Id, true, new { copied = true }, null, visibility, null);
                        }
                        else if (action == "copy")
                        {
                            if (client is null || client.IsLocked) throw new InvalidOperationException("Сначала войдите в приложение.");
                            var text = request.Payload.GetProperty("text").GetString() ?? "";
                            // Accepts only text of at most 2048 characters that starts with the
                            // fixed link prefix, is exactly 64 lowercase hex characters, or is
                            // four hyphen-separated groups of four uppercase hex characters such
                            // as 0A1B-2C3D-4E5F-6789. \A and \z anchor the whole string, so no
                            // trailing newline is allowed.
                            if (text.Length > 2048 || (!text.StartsWith("https://messenger.example/", StringComparison.Ordinal)
                                && !System.Text.RegularExpressions.Regex.IsMatch(text, "\\A[a-f0-9]{64}\\z")
                                && !System.Text.RegularExpressions.Regex.IsMatch(text, "\\A[A-F0-9]{4}(?:-[A-F0-9]{4}){3}\\z")))
                                throw new InvalidOperationException("Некорректная ссылка или код");
                            System.Windows.Clipboard.SetText(text);
                            reply = new NativeReply(request.Id, true, new { }, null, null, null);
                        }
                        else if (action == "pickFile")
                        {
                            client?.InterruptMessagingWait();
                            var cid = request.Payload.GetProperty("conversationId").GetString() ?? "";
                            ReadyChatTarget(cid);
                            if (sendingFile) throw new InvalidOperationException("Дождитесь текущей передачи файла.");
                            // Captured before the modal file dialog, because the session may lock
                            // while it is open.
                            var selectionVisibility = client!.CaptureUiVisibility();
                            var dialog = new OpenFileDialog { Title = "Выбрать вложение до 1 ГБ", Filter = "Все файлы|*.*", Multiselect = false };
                            var picked = dialog.ShowDialog(window);
                            // Cancelling the dialog yields a successful reply with a null payload.
                            if (picked != true) reply = new NativeReply(request.Id, true, null, null, null, null);
                            else
                            {
                                FileStream? stream = null;
                                try
                                {
                                    client.EnsureAttachmentMediaPriorityAllowed();
                                    // Opened for reading while letting other readers share the
                                    // file, with a 64 KiB buffer and asynchronous sequential
                                    // access.
                                    stream = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024,
                                        FileOptions.SequentialScan | FileOptions.Asynchronous);
                                    // The limit is decimal: 1,000,000,000 bytes is accepted and
                                    // 1,000,000,001 is rejected.
                                    if (stream.Length > 1_000_000_000L) throw new InvalidOperationException("Размер вложения превышает 1 ГБ.");
                                    // A new pick replaces and closes any earlier selection.
                                    selectedFile?.Dispose();
                                    selectedFile = new(stream, Path.GetFileName(dialog.FileName), stream.Length, cid);
                                    stream = null; // selectedFile owns this one handle.
                                    selectedFilePending = true;
                                    // If the session locked or changed during the dialog, the file
                                    // is kept pending and the reply is empty. The next unlock then
                                    // returns it.
                                    if (!client.CanPublishUi(selectionVisibility) || !passwordVault!.IsUnlocked)
                                        reply = new NativeReply(request.Id, true, null, null, null, null);
                                    else
                                    {
                                        reply = new NativeReply(request.Id, true, new { name = selectedFile.Name, length = selectedFile.Length, conversationId = cid }, null, selectionVisibility, null);
                                        selectedFilePending = false;
                                    }
                                }
                                finally { stream?.Dispose(); }
                            }
                        }
                        else if (action == "sendSelectedFile")
                        {
                            client?.InterruptMessagingWait();
                            var cid = request.Payload.GetProperty("conversationId").GetString() ?? "";
                            ReadyChatTarget(cid);
                            // Refuses if a send is running, nothing is selected, or the selection
                            // belongs to another chat.
                            if (sendingFile || selectedFile is not { } f || f.ConversationId != cid)
                                throw new InvalidOperationException("Выберите файл заново в этом чате.");
                            sendingFile = true;
                            // Ownership moves to the local variable before any await, so no other
                            // request can reuse the handle. The using block closes it after the
                            // send.
                            selectedFile = null;
                            selectedFilePending = false;
                            var anchor = client!; var visibility = anchor.CaptureUiVisibility(); var epoch = passwordEpoch; var token = fileLifetime.Token;
                            Exception? error = null;
                            try
                            {
                                try
                                {
                                    using (f)
                                    using (var source = new AttachmentSource(f.Stream, f.Length, f.Name, "application/octet-stream", false))
                                    {
                                        var result = await updateSession!.AttachmentAsync(priorityToken =>
                                            anchor.SendAttachment(cid, source,
                                            TransferProgress(anchor, cid, epoch, visibility, priorityToken), priorityToken), token);
                                        // A send that completed after the session changed is
                                        // reported as a failure, not as a success tagged with
                                        // stale visibility.
                                        if (!UiAlive(anchor, cid, epoch, visibility, token)) throw new OperationCanceledException();
                                        reply = new NativeReply(request.Id, true, result, null, visibility, null);
                                    }
                                }
                                catch (Exception exception) when (exception is not OutOfMemoryException)
                                {
                                    // Non-OOM failures become error replies; a media-priority
                                    // refusal passes its own message through.
                                    reply = new NativeReply(request.Id, false, null,
                                        exception is AttachmentMediaPriorityException ? exception.Message
                                        : "Передача файла не завершена. После входа проверьте очередь и повторите действие.", null, null);
                                }
                            }
                            catch (Exception exception) { error = exception; }
                            sendingFile = false;
                            await updateSession!.PublishAsync();
                            // Only out-of-memory reaches the outer catch. It is rethrown with its
                            // original stack after the flag is reset and activity republished.
                            if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                        }
                        else if (action == "resumeAttachment")
                        {
                            client?.InterruptMessagingWait();
                            var currentClient = client;
                            if (currentClient is null || currentClient.IsLocked) throw new InvalidOperationException("Сначала откройте SELSAREX для переписки.");
                            var id = request.Payload.GetProperty("transferId").GetString() ?? "";
                            // The transfer must be listed exactly once. Its chat must still be
                            // ready.
                            var transfer = currentClient.ListAttachmentTransfers().SingleOrDefault(t => t.TransferId == id)
                                ?? throw new InvalidOperationException("Передача больше недоступна.");
                            ReadyChatTarget(transfer.ConversationId);
                            if (sendingFile) throw new InvalidOperationException("Дождитесь текущей передачи файла.");
                            sendingFile = true;
                            var anchor = client!; var visibility = anchor.CaptureUiVisibility(); var epoch = passwordEpoch; var token = fileLifetime.Token;
                            Exception? error = null;
                            try
                            {
                                try
                                {
                                    var result = await updateSession!.AttachmentAsync(priorityToken =>
                                        anchor.ResumeAttachment(id,
                                        TransferProgress(anchor, transfer.ConversationId, epoch, visibility, priorityToken), priorityToken), token);
                                    // Same after-the-fact liveness check as a fresh send.
                                    if (!UiAlive(anchor, transfer.ConversationId, epoch, visibility, token)) throw new OperationCanceledException();
                                    reply = new NativeReply(request.Id, true, result, null, visibility, null);
                                }
                                catch (Exception exception) when (exception is not OutOfMemoryException)
                                {
                                    reply = new NativeReply(request.Id, false, null,
                                        exception is AttachmentMediaPriorityException ? exception.Message
                                        : "Не удалось продолжить передачу файла. Проверьте очередь после входа.", null, null);
                                }
                            }
                            catch (Exception exception) { error = exception; }
                            sendingFile = false;
                            await updateSession!.PublishAsync();
                            if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                        }
                        else if (action == "saveAttachment")
                        {
                            client?.InterruptMessagingWait();
                            // Saving has its own flag, so a save can run alongside a send but not
                            // alongside another save.
                            if (savingFile) throw new InvalidOperationException("Сначала завершите текущее сохранение файла.");
                            var id = request.Payload.GetProperty("messageId").GetString() ?? "";
                            var cid = ReadyAttachmentTarget(id);
                            var info = client!.GetAttachmentInfo(id);
                            var anchor = client; var visibility = anchor.CaptureUiVisibility(); var epoch = passwordEpoch; var token = fileLifetime.Token;
                            var picker = new SaveFileDialog { Title = "Сохранить вложение SELSAREX", FileName = info.FileName, Filter = "Все файлы|*.*", AddExtension = false, OverwritePrompt = true };
                            savingFile = true;
                            Exception? error = null;
                            try
                            {
                                try
                                {
                                    // The save dialog is shown inside the queued action, so it
                                    // opens only when the update session runs it. Cancelling
                                    // returns success with cancelled set.
                                    reply = await updateSession!.AttachmentAsync(async priorityToken =>
                                    {
                                        var picked = picker.ShowDialog(window);
                                        if (picked != true)
                                            return new NativeReply(request.Id, true, new { cancelled = true }, null, visibility, null);
                                        // Liveness is checked before and after the export, so a
                                        // lock during the dialog or the export stops the
                                        // acknowledgement.
                                        if (!UiAlive(anchor, cid, epoch, visibility, priorityToken)) throw new OperationCanceledException();
                                        await anchor.ExportAttachment(id, new AttachmentExportDestination(picker.FileName),
                                            TransferProgress(anchor, cid, epoch, visibility, priorityToken), priorityToken);
                                        if (!UiAlive(anchor, cid, epoch, visibility, priorityToken)) throw new OperationCanceledException();
                                        // The export is acknowledged only after it completed in
                                        // the same live session.
                                        anchor.AcknowledgeAttachmentExport(id, visibility);
                                        return new NativeReply(request.Id, true, new { saved = true }, null, visibility, null);
                                    }, token);
                                }
                                catch (Exception exception) when (exception is not OutOfMemoryException)
                                {
                                    reply = new NativeReply(request.Id, false, null,
                                        exception is AttachmentMediaPriorityException ? exception.Message
                                        : "Файл не сохранён. Выберите новое имя и повторите действие после входа.", null, null);
                                }
                            }
                            catch (Exception exception) { error = exception; }
                            savingFile = false;
                            await updateSession!.PublishAsync();
                            if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                        }
                        else if (action == "eraseLocal")
                        {
                            if (client is null || client.IsLocked)
                                throw new InvalidOperationException("Сначала войдите в приложение.");
                            var epoch = passwordEpoch;
                            if (System.Windows.MessageBox.Show(window,
                                "Удалить локальный ключ этого устройства? Без восстановления можно потерять доступ.",
                                title,
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                                throw new InvalidOperationException("Очистка отменена");
                            // Rechecked after the modal confirmation, because the session could
                            // lock while it was open.
                            if (epoch != passwordEpoch || client.IsLocked || !passwordVault!.IsUnlocked)
                                throw new InvalidOperationException("Приложение заблокировано. Подтвердите действие заново.");
                            // Session work is revoked before the erase, and the picked file is
                            // released after it.
                            RevokeSessionOperations(); client.EraseLocal(); ClearSelectedFile();
                            reply = new NativeReply(request.Id, true, new { erased = true }, null, null, null);
                        }
                        else if (client is null || bridge is null || client.IsLocked)
                            throw new InvalidOperationException("Введите пароль приложения.");
                        else
                        {
                            try
                            {
                                // The raw JSON goes to the bridge unchanged, queued through the
                                // update session with its cancellation token.
                                reply = await updateSession!.CoreRpcAsync(
                                    action,
                                    token => bridge!.Handle(value, token));
                            }
                            finally
                            {
                                // After logout, whatever the outcome, the picked file is released
                                // and the app locks without calling the page's lock hook.
                                if (action == "logout")
                                {
                                    ClearSelectedFile();
                                    Lock(notify: false);
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Only InvalidOperationException messages reach the page. The id comes
                        // from the raw JSON because the request may not have parsed.
                        reply = new NativeReply(ExtractId(value), false, null,
                            exception is InvalidOperationException ? exception.Message
                            : "Не удалось выполнить действие приложения.", null, null);
                    }
                }
                finally
                {
                    // Dropping the counter lets voice access stop reporting RTC as busy.
                    if (voiceCallSdkPrepared)
                    {
                        voiceCallPreparations--;
                        voiceBridge?.Refresh();
                    }
                }

                // An unauthorized reply from the core also revokes the notification selection.
                if (reply.Code == "UNAUTHORIZED") notifications?.Revoke();
                PublishNotificationUi();
                await updateSession!.PublishAsync();
                if (!closed)
                {
                    // Last gate for every reply that carries a visibility: if the client is gone
                    // or cannot publish at that visibility, a generic locked failure replaces it.
                    // For example, if pickFile captured a visibility and the app locked during the
                    // dialog, CanPublishUi returns false and the page gets the failure.
                    if (reply.UiVisibility is long replyVisibility && (client is null || !client.CanPublishUi(replyVisibility)))
                        reply = new NativeReply(reply.Id, false, null,
                            "Приложение заблокировано. Повторите действие после входа.", null, null);
                    web!.PostWebMessageAsJson(JsonSerializer.Serialize(reply, json));
                }
            }

            // Drives ALARM confirmation: it checks that chats are marked, takes a confirmation
            // lease bound to the epoch, visibility and marks hash, checks biometric availability,
            // shows a non-modal prompt, verifies a fingerprint within 90 seconds, and then purges
            // the marked chats while hiding the view. Each stage rechecks StillCurrent. The
            // finally always closes the prompt, finishes the lease and clears passwordPending.
            async Task<object> AuthorizeAndPurgeAlarmAsync(string armId)
            {
                if (client is null || client.IsLocked || !passwordVault!.IsUnlocked || client.ListAlarmChats().Count == 0)
                {
                    // With no marked chats or a locked session, the hold is cancelled outright.
                    alarmHold.Cancel(armId);
                    return new { locked = false, status = "cancelled", message = "Сначала отметьте чаты в их меню." };
                }
                if (passwordPending)
                    return new { locked = false, status = "cancelled", message = "Сначала завершите текущее подтверждение. Данные сохранены." };
                var epoch = passwordEpoch;
                var visibility = client.CaptureUiVisibility();
                // A null lease means the hold is gone, expired or bound to other state; the reason
                // goes back to the page.
                var lease = alarmHold.BeginConfirmation(armId, epoch, visibility, AlarmMarks(), out var reason);
                if (lease is null)
                    return new { locked = false, status = "cancelled", message = reason };
                bool purgeStarted = false;
                bool promptFinished = false;
                AlarmPurgeTicket? ticket = null;
                System.Windows.Window? prompt = null;

                // Rechecks everything the lease was bound to, including the marks hash, and reads
                // fields again each time because they can change across awaits.
                bool StillCurrent()
                {
                    if (closed || epoch != passwordEpoch || autoLock is not { IsBackground: false }) return false;
                    var current = client;
                    if (current is null || current.IsLocked) return false;
                    var vault = passwordVault;
                    if (vault is null || !vault.IsUnlocked || !current.CanPublishUi(visibility) || lease is null || alarmHold is null) return false;
                    return alarmHold.IsCurrent(lease, passwordEpoch, visibility, AlarmMarks());
                }

                try
                {
                    // Marks a prompt as pending, so unlock, password change and other gated
                    // actions refuse while the confirmation runs.
                    passwordPending = true;
                    var availability = await alarmBiometrics.AvailabilityAsync(lease.Token);
                    if (!StillCurrent())
                        return new { locked = false, status = "cancelled", message = "Подтверждение ALARM отменено. Данные сохранены." };
                    if (!availability.Available)
                        return new { locked = false, status = "unavailable", message = availability.Reason };
                    var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
                    prompt = new System.Windows.Window
                    {
                        Title = "ALARM — подтверждение отпечатком", Owner = window, Width = 440, SizeToContent = System.Windows.SizeToContent.Height,
                        ResizeMode = System.Windows.ResizeMode.NoResize, ShowInTaskbar = false,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 20)),
                        Foreground = System.Windows.Media.Brushes.White,
                        Content = panel
                    };
                    // Stored so that a session revoke or window close can close the prompt.
                    alarmDialog = prompt;
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    { Text = "Приложите отпечаток для удаления отмеченных чатов", FontSize = 19, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0,0,0,12) });
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    { Text = "Чаты будут удалены на этом устройстве. Собеседникам отправится команда удаления, включая тех, кто сейчас без связи. После удаления SELSAREX заблокируется. Пароль и PIN не подтверждают ALARM.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0,0,0,20) });
                    var cancel = new System.Windows.Controls.Button { Content = "Отмена — сохранить чаты", Padding = new System.Windows.Thickness(14,10,14,10) };
                    panel.Children.Add(cancel);
                    void CancelPrompt(object? sender, System.Windows.RoutedEventArgs e)
                    {
                        alarmHold.Cancel(armId); prompt!.Close();
                    }
                    cancel.Click += CancelPrompt;
                    // Closing the prompt in any way other than a successful match cancels the
                    // hold. The success path sets promptFinished first to avoid that.
                    prompt.Closed += (sender, e) =>
                    {
                        if (!promptFinished)
                        {
                            alarmHold.Cancel(armId);
                        }
                    };
                    // Shown non-modally so the verifier can run against its window handle while
                    // this method awaits.
                    prompt.Show(); prompt.Activate();
                    var result = await alarmBiometrics.VerifyAsync(
                        new System.Windows.Interop.WindowInteropHelper(prompt).Handle,
                        StillCurrent,
                        TimeSpan.FromSeconds(90),
                        lease.Token);
                    // A failed match or a stale state keeps the chats and reports unavailable or
                    // cancelled.
                    if (!result.Matched || !StillCurrent())
                        return new { locked = false,
                            status = result.Status == AlarmBiometricStatus.Unavailable ? "unavailable" : "cancelled",
                            message = "Отпечаток не подтвердил ALARM. Чаты сохранены; приложение остаётся открытым." };
                    promptFinished = true; prompt.Close();
                    if (!StillCurrent())
                        return new { locked = false, status = "cancelled", message = "Подтверждение ALARM отменено. Данные сохранены." };
                    // The ticket is captured only after the final check. purgeStarted makes later
                    // failures report locked if the client ended up locked.
                    ticket = client!.CaptureAlarmTicket();
                    purgeStarted = true;
                    var purged = await client.PurgeForAlarmAsync(ticket, HidePrivacyViewAsync, lease.Token);
                    return new { locked = purged.Locked,
                        status = purged.Locked ? "deleted" : "cancelled",
                        removedChats = purged.RemovedChats, remotePending = purged.RemotePending };
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // Before the purge a failure is reported as cancelled with data kept. After it
                    // starts, a locked client is reported as locked.
                    return purgeStarted && client!.IsLocked
                        ? new { locked = true, status = "locked", message = "ALARM не завершён. Приложение заблокировано; проверьте результат после входа." }
                        : new { locked = false, status = "cancelled", message = "Подтверждение ALARM отменено. Данные сохранены." };
                }
                finally
                {
                    // Clears alarmDialog only if it still refers to this prompt.
                    promptFinished = true; prompt?.Close(); if (ReferenceEquals(alarmDialog, prompt)) alarmDialog = null;
                    if (purgeStarted)
                    {
                        try
                        {
                            try
                            {
                                // Once the purge has started, the ticket goes to CancelAlarmPurge
                                // in every outcome, and errors from that call are ignored.
                                if (ticket is not null) client!.CancelAlarmPurge(ticket);
                            }
                            catch (Exception exception) when (exception is not OutOfMemoryException) { }
                        }
                        finally
                        {
                            // If the client ended locked, the vault is locked too so both agree.
                            if (client!.IsLocked) passwordVault!.Lock();
                        }
                    }
                    // The lease is finished and the prompt state cleared on every exit path.
                    alarmHold.Finish(lease); passwordPending = false;
                }
            }

            // Subscribing before navigating ensures the page's first message is not missed.
            web.WebMessageReceived += OnWebMessage;
            web.Navigate("https://selsarex.local/index.html");
        }
        catch
        {
            // Any startup failure, out-of-memory included, shows this notice and leaves the window
            // open without a working view.
            System.Windows.MessageBox.Show(window,
                "Не удалось запустить SELSAREX. Проверьте наличие Microsoft Edge WebView2 и доступ к защищённому хранилищу.",
                title);
        }
    }
}
