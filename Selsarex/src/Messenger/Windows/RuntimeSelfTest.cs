using Microsoft.Web.WebView2.Core;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.ReleaseBuild063;

namespace Selsarex.Messenger.Windows;

/// <summary>
/// `--self-test VERSION`: checks an installed build without the mutex, a window or WebView2 itself.
/// Exit code 0 when the build is the expected version and its page, native crypto and the
/// WebView2 runtime are present; 1 otherwise.
/// </summary>
public static class RuntimeSelfTest
{
    public static Task<int> Run(string expectedVersion)
    {
        try
        {
            var ok = expectedVersion is ProductReleaseInfo.DisplayVersion or ProductReleaseInfo.NumericVersion
                && File.Exists(Path.Combine(AppContext.BaseDirectory, "UI", "index.html"))
                && MlsNativeClient.SupportsSecretExport
                && !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            return Task.FromResult(ok ? 0 : 1);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return Task.FromResult(1);
        }
    }
}
