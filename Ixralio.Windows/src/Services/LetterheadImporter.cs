using System.IO;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Ixralio.Windows.Services;

/// <summary>
/// Reads a letterhead Word document into the HTML a prescription keeps as its header.
/// The conversion happens inside WebView2, against a file bundled in Assets\Letterhead.
/// Navigation outside that folder is refused outright.
/// </summary>
public static class LetterheadImporter
{
    /// <summary>Largest letterhead file the clinic may bring.</summary>
    public const long MaxBytes = 2 * 1024 * 1024;

    private const string Host = "letterhead.ixralio.example";

    /// <summary>
    /// Converts the .docx <paramref name="docx"/> into HTML. <paramref name="host"/> hosts the
    /// hidden WebView2 — any panel is fine, because nothing is shown there.
    /// </summary>
    public static async Task<string> ConvertAsync(byte[] docx, Panel host)
    {
        var view = new WebView2
        {
            Width = 900,
            Height = 400,
            Opacity = 0,
            IsHitTestVisible = false,
            IsTabStop = false,
        };

        // The view must sit in the visual tree to start; a zero-size Canvas holds it there without
        // taking room in the host's layout.
        var holder = new Canvas { Width = 0, Height = 0, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top };
        holder.Children.Add(view);
        host.Children.Add(holder);
        try
        {
            await view.EnsureCoreWebView2Async();
            var page = view.CoreWebView2;
            page.Settings.AreDevToolsEnabled = false;
            page.Settings.AreDefaultContextMenusEnabled = false;
            page.SetVirtualHostNameToFolderMapping(
                Host, Path.Combine(AppContext.BaseDirectory, "Assets", "Letterhead"),
                CoreWebView2HostResourceAccessKind.Deny);
            page.NavigationStarting += (_, args) =>
            {
                if (!args.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase))
                    args.Cancel = true;
            };
            page.NewWindowRequested += (_, args) => args.Handled = true;

            // Continuations run off the WebView2 event, so the awaiting code never runs inside the
            // handler.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            page.NavigationCompleted += (_, args) => loaded.TrySetResult(args.IsSuccess);
            page.Navigate("https://" + Host + "/import.html");
            // A navigation that finishes but fails is refused the same as one that never finishes.
            if (await Task.WhenAny(loaded.Task, Task.Delay(15000)) != loaded.Task || !loaded.Task.Result)
                throw new InvalidOperationException("The letterhead converter did not open.");

            // Only the answer carrying this request's id is taken.
            var id = Guid.NewGuid().ToString("N");
            var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            page.WebMessageReceived += (_, args) =>
            {
                // Messages with another id, or that are not JSON objects, are ignored; after the
                // first match, later ones change nothing.
                if (JsonNode.Parse(args.WebMessageAsJson) is JsonObject message && (string?)message["id"] == id)
                    answer.TrySetResult(message);
            };
            page.PostWebMessageAsJson(new JsonObject
            {
                ["id"] = id,
                ["base64"] = Convert.ToBase64String(docx),
            }.ToJsonString());

            if (await Task.WhenAny(answer.Task, Task.Delay(30000)) != answer.Task)
                throw new TimeoutException("The letterhead took too long to read.");
            var result = answer.Task.Result;
            // A missing "ok" counts as failure.
            if (result["ok"]?.GetValue<bool>() != true)
                throw new InvalidDataException((string?)result["error"] ?? "The document could not be read.");
            return (string?)result["html"] ?? "";
        }
        finally
        {
            // Runs on every path, timeouts included, so no hidden view is left behind.
            host.Children.Remove(holder);
            view.Close();
        }
    }
}
