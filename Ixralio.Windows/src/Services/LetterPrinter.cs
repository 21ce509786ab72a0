using System.Net;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Ixralio.Windows.Services;

/// <summary>
/// Prints a medical letter — a note to the GP, a sick note, a corrected copy of the same.
/// The letter is typed, but it goes out looking as if the clinic had written it: the
/// letterhead, the page, and the doctor's signature are taken from the clinic's prescription
/// setup, so a letter and a prescription always leave looking like one practice.
/// </summary>
public static class LetterPrinter
{
    /// <summary>
    /// Shows the letter for a final check. Pressing Print runs <paramref name="printing"/> and then
    /// opens the system print dialog, keeping this dialog open; an ArgumentException or
    /// InvalidOperationException from <paramref name="printing"/> is shown above the preview.
    /// Returns true when the clinic goes back to change the letter.
    /// </summary>
    public static async Task<bool> PreviewAsync(XamlRoot root, Patient patient, string heading, string body,
        Func<Task> printing)
    {
        var (settings, setup, date) = await App.Data(store 
            => (store.GetSettings(), store.GetPrescriptionSetup(), store.Today));
        var view = PrescriptionPrinter.Preview(Build(settings, setup, heading, body, date,
            PrescriptionPrinter.FitZoom(setup.Paper, 560)));
        view.Width = 560;
        view.Height = 620;

        var problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false, Margin = new Thickness(0, 0, 0, 10) };
        var stack = new StackPanel();
        stack.Children.Add(problem);
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(6),
            Child = view,
        });

        var dialog = new AppDialog
        {
            XamlRoot = root,
            Title = heading,
            Note = patient.FullName,
            Glyph = "\uE8A5",
            MaxDialogWidth = 680,
            Content = stack,
            PrimaryButtonText = "Print",
            SecondaryButtonText = "Change the letter",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Print keeps the dialog open; the print dialog opens once the caller's work has run.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            args.Cancel = true;
            if (view.CoreWebView2 is not { } page) return;
            var deferral = args.GetDeferral();
            try
            {
                await printing.Invoke();
                problem.IsOpen = false;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                problem.Title = "The copy couldn't be kept in the notes";
                problem.Message = ex.Message;
                problem.IsOpen = true;
                return;
            }
            finally
            {
                deferral.Complete();
            }
            page.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        };

        return await dialog.ShowAsync() == ContentDialogResult.Secondary;
    }

    /// <summary>The letter as it goes to print, framed in the clinic's own letterhead and signed off by the doctor.</summary>
    public static string Build(ClinicSettings settings, PrescriptionSetup setup, string heading, string body,
        DateOnly date, double zoom = 1)
    {
        var header = setup.HeaderHtml.Trim();
        var doctor = string.IsNullOrEmpty(AppServices.Current.DoctorName) ? settings.PractitionerName : AppServices.Current.DoctorName;
        var banner = $"""<div class="rx-header">{(header == "" ? ClinicStore.StarterHeader(settings.ClinicName, doctor) : header)}</div>""";

        // Same font as the prescription printer.
        var fontFace = header.Length < 1_400_000 && PrescriptionPrinter.FontData() is { } font
            ? $"@font-face {{ font-family: \"Public Sans\"; src: url(data:font/ttf;base64,{font}) format(\"truetype\"); font-weight: 100 900; }}"
            : "";

        // The body keeps the clinic's own line breaks and blank lines: a letter is paragraphs,
        // and a referral is often a short list the GP reads straight down.
        var paragraphs = string.Concat(body
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(paragraph => "<p>" + string.Join("<br>",
                paragraph.Split('\n').Select(Encode)) + "</p>"));

        var signatoryRole = settings.PractitionerRole.Trim();

        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>{{Encode(heading)}}</title>
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src data:; font-src data:; style-src 'unsafe-inline'">
            <style>
              {{fontFace}}
              :root { color-scheme: light; }
              * { box-sizing: border-box; }
              html, body { margin: 0; background: #dfe6ef; }
              .rx-desk { min-height: 100vh; padding: 24px; }
              .rx-print-root { width: fit-content; margin-inline: auto; }
              .rx-sheet { display: flex; flex-direction: column; background: #fff; color: #111827; box-shadow: 0 6px 30px rgb(15 30 55 / 0.18); font-family: "Segoe UI", Arial, sans-serif; }
              .rx-header { min-height: 1.5rem; }
              .rx-header p { margin: 0 0 0.35em; }
              .rx-header img { max-width: 100%; height: auto !important; }
              .rx-header table { max-width: 100%; }
              .rx-header hr { margin: 0.5em 0; border: 0; border-top: 1px solid #9ca3af; }
              .letter { display: flex; flex: 1; flex-direction: column; margin-top: 8mm; font-family: "Public Sans", "Segoe UI", system-ui, sans-serif; font-size: 11pt; line-height: 1.55; color: #111827; }
              .letter-date { margin: 0; text-align: right; font-variant-numeric: tabular-nums; }
              .letter-heading { margin: 7mm 0 5mm; text-align: center; font-size: 12.5pt; font-weight: 700; letter-spacing: 0.06em; text-transform: uppercase; }
              .letter-body p { margin: 0 0 4mm; white-space: normal; overflow-wrap: anywhere; }
              .rx-signature { display: flex; justify-content: flex-end; margin-top: auto; padding-top: 18mm; break-inside: avoid; }
              .rx-signature > div { min-width: 60mm; text-align: center; }
              .rx-signature-line { display: block; border-top: 0.75pt solid #111827; }
              .rx-signature-name { margin: 1.5mm 0 0.3mm; font-size: 10pt; font-weight: 600; }
              .rx-signature-role { margin: 0 0 0.6mm; font-size: 9pt; color: #374151; }
              .rx-label { display: block; font-size: 7pt; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; color: #6b7280; }
              @media print {
                html, body { background: #fff; }
                .rx-desk { min-height: 0; padding: 0; }
                .rx-print-root { width: auto; margin: 0; }
                .rx-sheet { zoom: 1 !important; box-shadow: none !important; }
              }
            </style>
            <style id="rx-page">{{PrescriptionPrinter.PageRule(setup)}}</style></head><body>
            <div class="rx-desk"><div class="rx-print-root">
            <div class="rx-sheet" style="{{PrescriptionPrinter.SheetStyle(setup, zoom)}}">
              {{banner}}
              <div class="letter">
                <p class="letter-date">{{Encode(ClinicLetters.LongDate(date))}}</p>
                <h1 class="letter-heading">{{Encode(heading)}}</h1>
                <div class="letter-body">{{paragraphs}}</div>
                <div class="rx-signature"><div>
                  <span class="rx-signature-line"></span>
                  <p class="rx-signature-name">{{Encode(doctor)}}</p>
                  {{(signatoryRole == "" ? "" : "<p class=\"rx-signature-role\">" + Encode(signatoryRole) + "</p>")}}
                  <p class="rx-label" style="margin:0">Signature and stamp</p>
                </div></div>
              </div>
            </div>
            </div></div>
            </body></html>
            """;
    }

    internal static string Encode(string? text) => WebUtility.HtmlEncode(text ?? "");
}
