using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.UI.Xaml.Controls.WebView2;

namespace Ixralio.Windows.Services;

/// <summary>The printed prescription: the clinic's header, the patient, any diagnosis, the medicines and tests, plus the patient's directions and medicine labels.</summary>
public static class PrescriptionPrinter
{
    /// <summary>The server feature that turns on the directions QR code and sending them to the patient.</summary>
    public const string DirectionsFeature = "directions";

    /// <summary>Styles of the patient's directions page, printed after the prescription.</summary>
    private const string DirectionsCss =
        ".rx-print-root:has(> .rx-directions) { display: flex; flex-direction: column; gap: 24px; }\r\n" +
        ".rx-directions { box-decoration-break: clone; -webkit-box-decoration-break: clone; }\r\n" +
        ".dx-body { display: flex; flex-direction: column; margin-top: 6mm; font-family: \"Public Sans\", \"Nirmala UI\", " +
        "\"Iskoola Pota\", \"Latha\", \"Noto Sans Sinhala\", \"Noto Sans Tamil\", \"Segoe UI\", system-ui, sans-serif; " +
        "font-size: 10.5pt; line-height: 1.45; color: #111827; }\r\n" +
        ".dx-top { display: flex; align-items: flex-start; justify-content: space-between; gap: 6mm; " +
        "border-bottom: 0.75pt solid #111827; padding-bottom: 3mm; }\r\n" +
        ".dx-title { margin: 0; font-size: 15pt; font-weight: 700; line-height: 1.25; }\r\n" +
        ".dx-meta { display: flex; flex-wrap: wrap; gap: 1mm 6mm; margin: 1.5mm 0 0; font-size: 10pt; color: #374151; }\r\n" +
        ".dx-meta strong { font-weight: 600; color: #111827; }\r\n" +
        ".dx-qr { flex: none; width: 24mm; text-align: center; }\r\n" +
        ".dx-qr-code svg { display: block; width: 24mm; height: 24mm; }\r\n" +
        ".dx-qr p { margin: 1mm 0 0; font-size: 6.5pt; line-height: 1.25; color: #4b5563; }\r\n" +
        ".dx-table { width: 100%; margin-top: 2mm; border-collapse: collapse; table-layout: fixed; }\r\n" +
        ".dx-table th { padding: 1.5mm 0.5mm; border-bottom: 0.75pt solid #111827; font-size: 8pt; font-weight: 600; " +
        "color: #374151; text-align: center; vertical-align: bottom; }\r\n" +
        ".dx-table th.dx-med { padding-left: 0; text-align: left; }\r\n" +
        ".dx-slot-head { width: 15mm; }\r\n" +
        ".dx-slot-head span { display: block; font-size: 7.5pt; line-height: 1.2; }\r\n" +
        ".dx-slot-icon { display: block; width: 4.5mm; height: 4.5mm; margin: 0 auto 0.8mm; stroke-width: 1.75; }\r\n" +
        ".dx-table td { padding: 2.2mm 0; border-bottom: 0.5pt solid #d1d5db; vertical-align: middle; }\r\n" +
        ".dx-table tr { break-inside: avoid; }\r\n" +
        ".dx-table td.dx-med { padding-right: 3mm; }\r\n" +
        ".dx-name { margin: 0; font-size: 11pt; font-weight: 700; }\r\n" +
        ".dx-line { margin: 0.5mm 0 0; }\r\n" +
        ".dx-advice { margin: 0.5mm 0 0; font-size: 9.5pt; font-style: italic; color: #374151; }\r\n" +
        ".dx-slot { text-align: center; }\r\n" +
        ".dx-dose { display: inline-flex; min-width: 10mm; min-height: 8mm; align-items: center; justify-content: center; " +
        "padding: 0.5mm 1mm; border: 0.75pt solid #111827; border-radius: 1.5mm; background: #e8eef6; font-size: 11pt; " +
        "font-weight: 700; line-height: 1.1; font-variant-numeric: tabular-nums; }\r\n" +
        ".dx-none { display: inline-block; width: 10mm; height: 8mm; border: 0.5pt dashed #cbd5e1; border-radius: 1.5mm; " +
        "vertical-align: middle; }\r\n" +
        ".dx-en { display: inline-block; margin-left: 1mm; border: 0.5pt solid #6b7280; border-radius: 0.6mm; " +
        "padding: 0 0.8mm; font-size: 6pt; font-style: normal; font-weight: 700; letter-spacing: 0.04em; line-height: 1.4; " +
        "color: #374151; vertical-align: 0.15em; }\r\n" +
        ".dx-note { margin: 3mm 0 0; font-size: 8.5pt; color: #4b5563; }\r\n" +
        ".dx-note + .dx-note { margin-top: 1mm; }\r\n" +
        ".dx-doctor { margin: 4mm 0 0; font-size: 9pt; font-weight: 600; text-align: right; color: #374151; }";

    /// <summary>Styles of the medicine labels.</summary>
    private const string LabelsCss =
        ".lb-root { display: flex; flex-direction: column; align-items: center; gap: 24px; }\r\n" +
        ".lb-page { display: grid; align-content: start; justify-content: start; background: #fff; " +
        "box-shadow: 0 6px 30px rgb(15 30 55 / 0.18); }\r\n" +
        ".lb-label, .lb-skip { box-sizing: border-box; overflow: hidden; }\r\n" +
        ".lb-label { display: flex; flex-direction: column; gap: 0.8mm; padding: 2mm 2.5mm; outline: 0.5px dashed #cbd5e1; " +
        "font-family: \"Public Sans\", \"Nirmala UI\", \"Iskoola Pota\", \"Latha\", \"Noto Sans Sinhala\", \"Noto Sans Tamil\", " +
        "\"Segoe UI\", system-ui, sans-serif; font-size: 7pt; line-height: 1.3; color: #111827; }\r\n" +
        ".lb-skip { background: repeating-linear-gradient(135deg, #f1f5f9 0 2mm, #fff 2mm 4mm); outline: 0.5px dashed #cbd5e1; }\r\n" +
        ".lb-head { display: flex; align-items: baseline; justify-content: space-between; gap: 2mm; }\r\n" +
        ".lb-head p { margin: 0; }\r\n" +
        ".lb-name { min-width: 0; overflow: hidden; font-size: 8.5pt; font-weight: 700; white-space: nowrap; text-overflow: ellipsis; }\r\n" +
        ".lb-qty { flex: none; font-size: 7.5pt; font-weight: 600; font-variant-numeric: tabular-nums; }\r\n" +
        ".lb-grid { display: grid; grid-template-columns: repeat(4, 1fr); gap: 1mm; }\r\n" +
        ".lb-slot { display: flex; flex-direction: column; align-items: center; gap: 0.4mm; }\r\n" +
        ".lb-time { display: inline-flex; align-items: center; gap: 0.6mm; font-size: 5.5pt; line-height: 1.1; color: #374151; white-space: nowrap; }\r\n" +
        ".lb-icon { width: 2.6mm; height: 2.6mm; flex: none; stroke-width: 2; }\r\n" +
        ".lb-slot .dx-dose { min-width: 8mm; min-height: 5mm; border-radius: 1mm; padding: 0 0.8mm; font-size: 8pt; }\r\n" +
        ".lb-slot .dx-none { width: 8mm; height: 5mm; border-radius: 1mm; }\r\n" +
        ".lb-line, .lb-advice { display: -webkit-box; margin: 0; overflow: hidden; -webkit-box-orient: vertical; -webkit-line-clamp: 2; }\r\n" +
        ".lb-advice { font-style: italic; color: #374151; }\r\n" +
        ".lb-foot { margin: auto 0 0; overflow: hidden; font-size: 5.5pt; color: #4b5563; white-space: nowrap; text-overflow: ellipsis; }\r\n" +
        ".lb-label .dx-en { margin-left: 0.6mm; padding: 0 0.5mm; font-size: 4.5pt; }\r\n" +
        "@media print {\r\n" +
        "  .lb-root { display: block !important; }\r\n" +
        "  .lb-page { box-shadow: none !important; break-after: page; }\r\n" +
        "  .lb-page:last-child { break-after: auto; }\r\n" +
        "  .lb-label, .lb-skip { outline: none !important; }\r\n" +
        "  .lb-skip { background: none !important; }\r\n" +
        "}";

    private static string? fontData;
    private static bool fontTried;

    public sealed record PrintExtras(string? Language, string? QrSvg, string QrLanguage);

    public sealed record SheetMedicine(string Name, string Directions, string Quantity, string? Instructions);

    private sealed record LabelText(MedicineDirections Directions, string Quantity);

    /// <summary>The languages of the directions and labels, in the order the dialogs offer them.</summary>
    private static readonly string[] SheetLanguages = ["en", "si", "ta"];

    private static readonly Dictionary<string, (string Name, double Width, double Height)> Papers = new()
    {
        ["A4"] = ("A4", 210, 297),
        ["A5"] = ("A5", 148, 210),
        ["LETTER"] = ("letter", 215.9, 279.4),
    };

    private static readonly SheetMedicine[] SampleMedicines =
    [
        new("Paracetamol 500 mg", "1 tablet · three times a day · 5 days", "15 tablets", "After meals"),
        new("Amoxicillin 500 mg", "1 capsule · three times a day · 7 days", "21 capsules", "Finish the full course"),
        new("Cetirizine 10 mg", "1 tablet · at night · 5 days", "5 tablets", null),
    ];

    private static readonly Dictionary<string, string> SlotDrawings = new()
    {
        ["morning"] = "<path d=\"M12 2v8\"/><path d=\"m4.93 10.93 1.41 1.41\"/><path d=\"M2 18h2\"/><path d=\"M20 18h2\"/><path d=\"m19.07 10.93-1.41 1.41\"/><path d=\"M22 22H2\"/><path d=\"m8 6 4-4 4 4\"/><path d=\"M16 18a4 4 0 0 0-8 0\"/>",
        ["noon"] = "<circle cx=\"12\" cy=\"12\" r=\"4\"/><path d=\"M12 2v2\"/><path d=\"M12 20v2\"/><path d=\"m4.93 4.93 1.41 1.41\"/><path d=\"m17.66 17.66 1.41 1.41\"/><path d=\"M2 12h2\"/><path d=\"M20 12h2\"/><path d=\"m6.34 17.66-1.41 1.41\"/><path d=\"m19.07 4.93-1.41 1.41\"/>",
        ["evening"] = "<path d=\"M12 10V2\"/><path d=\"m4.93 10.93 1.41 1.41\"/><path d=\"M2 18h2\"/><path d=\"M20 18h2\"/><path d=\"m19.07 10.93-1.41 1.41\"/><path d=\"M22 22H2\"/><path d=\"m16 6-4 4-4-4\"/><path d=\"M16 18a4 4 0 0 0-8 0\"/>",
        ["night"] = "<path d=\"M20.985 12.486a9 9 0 1 1-9.473-9.472c.405-.022.617.46.402.803a6 6 0 0 0 8.268 8.268c.344-.215.825-.004.803.401\"/>",
    };

    private static string LanguageName(string? language) => language switch
    {
        "si" => "Sinhala",
        "ta" => "Tamil",
        _ => "English",
    };

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    public static async Task PrintAsync(XamlRoot root, Patient patient, Visit visit)
    {
        var (settings, setup, today, stock, takes) = await App.Data(store =>
            (store.GetSettings(), store.GetPrescriptionSetup(), store.Today, store.GetStockItems(), store.ServerTakes(DirectionsFeature)));
        var session = new PrintSession(root, patient, visit, settings, setup, today, stock);
        session.Connect(takes);
        var done = false;
        while (!done)
        {
            done = !await session.ShowPrescriptionAsync();
            if (!done)
                done = !await session.ShowLabelsAsync();
        }
    }

    /// <summary>A prescription line as the directions read it.</summary>
    private static DirectionsLine LineOf(Prescription line) =>
        new(line.Medication, line.Dosage, line.Route, line.Frequency, line.Duration, line.Instructions);

    /// <summary>A visit date (yyyy-MM-dd) as dd/MM/yyyy, or as stored when it does not parse.</summary>
    private static string PatientDate(string visitDate) =>
        DateOnly.TryParseExact(visitDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : visitDate;

    public static WebView2 Preview(string html) => Preview(() => html);

    public static WebView2 Preview(Func<string> html, bool editing = false)
    {
        var view = new WebView2();
        view.Loaded += (async (_, _) =>
        {
            await view.EnsureCoreWebView2Async();
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.IsScriptEnabled = editing;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = editing;
            /* a target=_blank link would otherwise open WebView2's own browser window */
            view.CoreWebView2.NewWindowRequested += ((_, args) => args.Handled = true);
            view.NavigateToString(html());
        });
        return view;
    }

    /// <summary>The paper's name with its size, such as "A4 (210 × 297 mm)".</summary>
    public static string PaperLabel(string value)
    {
        var (_, width, height) = Papers.GetValueOrDefault(value, Papers["A4"]);
        var name = ClinicStore.Papers.FirstOrDefault(option => option.Item1 == value).Item2 ?? value;
        return $"{name} ({Mm(width)} × {Mm(height)} mm)";
    }

    /// <summary>The zoom that fits the paper's width into the view, within 0.3 to 1.25.</summary>
    public static double FitZoom(string paper, double viewWidth)
    {
        var pageWidth = Papers.GetValueOrDefault(paper, Papers["A4"]).Width * 96 / 25.4;
        return Math.Clamp((viewWidth - 48 - 18) / pageWidth, 0.3, 1.25);
    }

    internal static string SheetStyle(PrescriptionSetup setup, double zoom)
    {
        var (_, width, height) = Papers.GetValueOrDefault(setup.Paper, Papers["A4"]);
        return $"width:{Mm(width)}mm;min-height:{Mm(height)}mm;" +
            $"padding:{setup.MarginTopMm}mm {setup.MarginRightMm}mm {setup.MarginBottomMm}mm {setup.MarginLeftMm}mm;" +
            $"zoom:{zoom.ToString("0.###", CultureInfo.InvariantCulture)}";
    }

    /// <summary>The @page rule that cuts the printed sheet to its own paper.</summary>
    internal static string PageRule(PrescriptionSetup setup)
    {
        var (css, _, height) = Papers.GetValueOrDefault(setup.Paper, Papers["A4"]);
        return $"@page {{ size: {css}; margin: 0; }} @media print {{ .rx-sheet {{ min-height: {Mm(height - 1)}mm !important; }} }}";
    }

    private static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    internal static double PaperWidth(string paper)
        => Papers.GetValueOrDefault(paper, Papers["A4"]).Width;

    /// <summary>The script that writes the setup onto an open preview sheet and its page rule, with no reload.</summary>
    public static string LayoutScript(PrescriptionSetup setup, double zoom) =>
        $"(() => {{ const sheet = document.querySelector('.rx-sheet'); if (!sheet) return; sheet.setAttribute('style', {JsonSerializer.Serialize(SheetStyle(setup, zoom))}); " +
        $"const page = document.getElementById('rx-page'); if (page) page.textContent = {JsonSerializer.Serialize(PageRule(setup))}; }})()";

    private static string QuantityText(Prescription line, IReadOnlyList<StockItem>? stock)
    {
        /* The unit comes from the stock item of the same name, and of the same strength when the item names one. */
        var unit = stock?.FirstOrDefault(item =>
                string.Equals(item.Medication.Trim(), line.Medication.Trim(), StringComparison.OrdinalIgnoreCase)
                && (item.Dosage.Trim() == "" || string.Equals(item.Dosage.Trim(), line.Dosage.Trim(), StringComparison.OrdinalIgnoreCase)))
            ?.UnitType switch
        {
            "TABLET" => "tablet",
            "BOTTLE" => "bottle",
            _ => "unit",
        };
        return $"{line.Quantity} {(line.Quantity == 1 ? unit : unit + "s")}";
    }

    public static string Build(ClinicSettings settings, PrescriptionSetup setup, Patient? patient, Visit? visit,
        DateOnly today, double zoom = 1, IReadOnlyList<StockItem>? stock = null, bool editable = false, PrintExtras? extras = null)
    {
        var doctor = AppServices.Current.DoctorName?.Length > 0 ? AppServices.Current.DoctorName : settings.PractitionerName;
        /* Without a visit the sheet shows sample text, marked as such. */
        var sample = visit is null;
        SheetMedicine[] medicines = sample
            ? SampleMedicines
            : [.. visit!.Prescriptions.Select(line => new SheetMedicine(
                line.Medication,
                string.Join(" · ", new[] { line.Dosage, line.Route is "BY_MOUTH" or "UNSPECIFIED" ? null : Display.Route(line.Route), line.Frequency, line.Duration }
                    .Where(part => !string.IsNullOrWhiteSpace(part))),
                QuantityText(line, stock),
                string.IsNullOrWhiteSpace(line.Instructions) ? null : line.Instructions))];
        var items = new StringBuilder();
        for (var i = 0; i < medicines.Length; i++)
        {
            var medicine = medicines[i];
            items.Append($"<li class=\"rx-med\"><span class=\"rx-med-number\">{i + 1}.</span><div class=\"rx-med-main\">" +
                $"<p class=\"rx-med-name\">{E(medicine.Name)}</p>");
            if (medicine.Directions != "") items.Append($"<p class=\"rx-med-directions\">{E(medicine.Directions)}</p>");
            if (medicine.Instructions is not null) items.Append($"<p class=\"rx-instructions\">{E(medicine.Instructions)}</p>");
            items.Append($"</div><span class=\"rx-med-qty\">{E(medicine.Quantity)}</span></li>");
        }

        var patientName = sample ? "Sample Patient" : (patient?.FullName ?? "");
        var age = sample ? 34 : patient?.AgeOn(today);
        var summary = string.Join(" · ", new[] { age is { } years ? $"{years} {(years == 1 ? "year" : "years")}" : "",
            sample ? "Female" : patient?.Gender }.Where(part => !string.IsNullOrWhiteSpace(part)));
        var patientNumber = sample ? "MED-0001" : (patient?.PatientNumber ?? "");
        var date = Display.Date(sample ? today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : visit!.VisitDate);
        var diagnosis = sample ? "Sample diagnosis" :
            (string.IsNullOrWhiteSpace(visit!.Diagnosis) ? null : visit.Diagnosis + (visit.DiagnosisStatus == "PROVISIONAL" ? " (provisional)" : ""));
        var tests = sample ? "" : string.Join(" · ", visit!.TestsRequested.Select(test => test.Label));

        var header = setup.HeaderHtml.Trim();
        var headerHtml = header != ""
                ? $"<div class=\"rx-header\"{(editable ? " contenteditable=\"true\" spellcheck=\"false\"" : "")}>{header}</div>"
            : sample ? "<div class=\"rx-header-empty\"><p>Your header will appear here.</p><p class=\"small\">Import a Word document, or start with your clinic name.</p></div>"
            : $"<div class=\"rx-header\">{ClinicStore.StarterHeader(settings.ClinicName, doctor)}</div>";

        var qrCode = visit is null ? null : SafeQr(extras?.QrSvg);
        var qrBlock = qrCode is null ? "" : $"<div class=\"rx-qr\"><div class=\"rx-qr-code\">{qrCode}</div><p>{E(Directions.Words(extras!.QrLanguage).Label("scan"))}</p></div>";
        var directions = sample || extras?.Language is not { } sheetLanguage || visit!.Prescriptions.Count == 0 ? ""
            : $"<div class=\"rx-sheet rx-directions\" data-mode=\"preview\" style=\"{SheetStyle(setup, zoom)}\">{headerHtml}"
              + DirectionsBody(sheetLanguage, [.. visit!.Prescriptions.Select(line => Directions.For(LineOf(line), sheetLanguage))], patientName, date, doctor, qrCode) + "</div>";
        var fontData = header.Length < 1400000 ? FontData() : null;
        var fontStyle = fontData is null ? "" : $"@font-face {{ font-family: \"Public Sans\"; src: url(data:font/ttf;base64,{fontData}) format(\"truetype\"); font-weight: 100 900; }}";

        return $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Prescription</title>\r\n" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; font-src data:; style-src 'unsafe-inline'\">\r\n" +
            $"<style>\r\n  {fontStyle}\r\n" +
            "  :root { color-scheme: light; }\r\n" +
            "  * { box-sizing: border-box; }\r\n" +
            "  html, body { margin: 0; background: #dfe6ef; }\r\n" +
            "  .rx-desk { min-height: 100vh; padding: 24px; }\r\n" +
            "  .rx-print-root { width: fit-content; margin-inline: auto; }\r\n" +
            "  .rx-sheet { display: flex; flex-direction: column; background: #fff; color: #111827; box-shadow: 0 6px 30px rgb(15 30 55 / 0.18); font-family: \"Segoe UI\", Arial, sans-serif; }\r\n" +
            "  .rx-header { min-height: 1.5rem; }\r\n" +
            "  .rx-sheet[data-mode=\"edit\"] .rx-header { outline: 1.5px dashed #93c5fd; outline-offset: 4px; cursor: text; }\r\n" +
            "  .rx-sheet[data-mode=\"edit\"] .rx-header:focus { outline-color: #2563eb; }\r\n" +
            "  .rx-header p { margin: 0 0 0.35em; }\r\n" +
            "  .rx-header img { max-width: 100%; height: auto !important; }\r\n" +
            "  .rx-header table { max-width: 100%; }\r\n" +
            "  .rx-header hr { margin: 0.5em 0; border: 0; border-top: 1px solid #9ca3af; }\r\n" +
            "  .rx-header-empty { display: flex; flex-direction: column; align-items: center; gap: 0.3rem; border: 1.5px dashed #cbd5e1; border-radius: 0.25rem; padding: 2rem 1rem; text-align: center; color: #94a3b8; }\r\n" +
            "  .rx-header-empty p { margin: 0; } .rx-header-empty .small { font-size: 0.875rem; }\r\n" +
            "  .rx-body { display: flex; flex: 1; flex-direction: column; margin-top: 7mm; font-family: \"Public Sans\", \"Segoe UI\", system-ui, sans-serif; font-size: 10.5pt; line-height: 1.45; color: #111827; }\r\n" +
            "  .rx-label { display: block; font-size: 7pt; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; color: #6b7280; }\r\n" +
            "  .rx-patient { display: flex; align-items: flex-start; gap: 6mm; margin: 0; border-block: 0.75pt solid #111827; padding: 2.5mm 0; }\r\n" +
            "  /* A header that already ends in a rule (the plain one does, as do many Word letterheads) gives the strip its top line. */\r\n" +
            "  .rx-sheet:has(.rx-header > hr:last-child) .rx-body { margin-top: 3mm; }\r\n" +
            "  .rx-sheet:has(.rx-header > hr:last-child) .rx-patient { border-top: 0; padding-top: 0; }\r\n" +
            "  .rx-field { min-width: 0; }\r\n" +
            "  .rx-field dt { font-size: 7pt; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; color: #6b7280; }\r\n" +
            "  .rx-field dd { margin: 0.4mm 0 0; font-weight: 500; }\r\n" +
            "  .rx-field-wide { flex: 1 1 40%; }\r\n" +
            "  .rx-field-end { margin-left: auto; text-align: right; }\r\n" +
            "  .rx-patient-name { font-size: 11.5pt; font-weight: 700 !important; }\r\n" +
            "  .rx-patient-meta { margin-top: 0.3mm !important; font-size: 9.5pt; font-weight: 400 !important; color: #374151; }\r\n" +
            "  .tabular { font-variant-numeric: tabular-nums; }\r\n" +
            "  .rx-dx { margin-top: 4mm; }\r\n" +
            "  .rx-dx p { margin: 0.4mm 0 0; font-weight: 500; }\r\n" +
            "  .rx-symbol { margin: 5mm 0 0; font-family: Georgia, \"Times New Roman\", serif; font-size: 20pt; font-style: italic; font-weight: 700; line-height: 1; }\r\n" +
            "  .rx-meds { margin: 3mm 0 0; padding: 0; list-style: none; }\r\n" +
            "  .rx-med { display: flex; align-items: baseline; gap: 2.5mm; padding: 2.2mm 0; break-inside: avoid; }\r\n" +
            "  .rx-med + .rx-med { border-top: 0.5pt dotted #9ca3af; }\r\n" +
            "  .rx-med-number { width: 5mm; flex: none; font-weight: 600; color: #4b5563; font-variant-numeric: tabular-nums; }\r\n" +
            "  .rx-med-main { min-width: 0; flex: 1; }\r\n" +
            "  .rx-med-main p { margin: 0; }\r\n" +
            "  .rx-med-name { font-size: 11pt; font-weight: 700; }\r\n" +
            "  .rx-med-main .rx-med-directions { margin-top: 0.3mm; }\r\n" +
            "  .rx-med-main .rx-instructions { margin-top: 0.3mm; font-size: 9.5pt; font-style: italic; color: #4b5563; }\r\n" +
            "  .rx-med-qty { flex: none; padding-left: 3mm; font-size: 10pt; font-weight: 600; white-space: nowrap; font-variant-numeric: tabular-nums; }\r\n" +
            "  .rx-tests { margin-top: 5mm; break-inside: avoid; }\r\n" +
            "  .rx-tests p { margin: 0.4mm 0 0; font-weight: 500; }\r\n" +
            "  .rx-signature { display: flex; justify-content: flex-end; margin-top: auto; padding-top: 16mm; break-inside: avoid; }\r\n" +
            "  .rx-signature > div { min-width: 55mm; text-align: center; }\r\n" +
            "  .rx-signature-line { display: block; border-top: 0.75pt solid #111827; }\r\n" +
            "  .rx-signature-name { margin: 1.5mm 0 0.3mm; font-size: 10pt; font-weight: 600; }\r\n" +
            "  .rx-sample-note { margin: 6mm 0 0; font-size: 8pt; color: #9ca3af; }\r\n" +
            "  /* The QR code to the patient's directions, beside the signature. */\r\n" +
            "  .rx-signature:has(.rx-qr) { justify-content: space-between; align-items: flex-end; }\r\n" +
            "  .rx-qr { display: flex; align-items: flex-end; gap: 2mm; max-width: 62mm; text-align: left !important; }\r\n" +
            "  .rx-qr-code svg { display: block; width: 18mm; height: 18mm; }\r\n" +
            "  .rx-qr p { margin: 0; font-size: 7pt; line-height: 1.3; color: #4b5563; }\r\n" +
            $"  {DirectionsCss}\r\n" +
            "  /* Printed: exactly the sheet, on the chosen paper (below), with no margins added by Windows. */\r\n" +
            $"  @media print {{\r\n    html, body {{ background: #fff; }}\r\n    .rx-desk {{ min-height: 0; padding: 0; }}\r\n    .rx-print-root {{ display: block !important; width: auto; margin: 0; }}\r\n    .rx-sheet {{ zoom: 1 !important; box-shadow: none !important; }}\r\n    .rx-sheet .rx-header {{ outline: none !important; }}\r\n    .rx-header-empty, .rx-sample-note {{ display: none; }}\r\n    .rx-directions {{ break-before: page; }}\r\n  }}\r\n" +
            $"</style>\r\n<style id=\"rx-page\">{PageRule(setup)}</style></head><body>\r\n" +
            $"<div class=\"rx-desk\"><div class=\"rx-print-root\">\r\n" +
            $"<div class=\"rx-sheet\" data-mode=\"{(editable ? "edit" : "preview")}\" style=\"{SheetStyle(setup, zoom)}\">\r\n" +
            $"  {headerHtml}\r\n" +
            $"  <div class=\"rx-body\">\r\n" +
            $"    <dl class=\"rx-patient\">\r\n      <div class=\"rx-field rx-field-wide\">\r\n        <dt>Patient</dt>\r\n" +
            $"        <dd class=\"rx-patient-name\">{E(patientName)}</dd>\r\n        <dd class=\"rx-patient-meta\">{E(summary)}{(patientNumber == "" ? "" : $"<span class=\"tabular\">{(summary == "" ? "" : " · ")}{E(patientNumber)}</span>")}</dd>\r\n      </div>\r\n" +
            $"      <div class=\"rx-field rx-field-end\">\r\n        <dt>Date</dt>\r\n        <dd class=\"tabular\">{E(date)}</dd>\r\n      </div>\r\n    </dl>\r\n" +
            $"    {(diagnosis is null ? "" : $"<div class=\"rx-dx\"><span class=\"rx-label\">Diagnosis</span><p>{E(diagnosis)}</p></div>")}\r\n" +
            $"    <p class=\"rx-symbol\">Rx</p>\r\n    <ol class=\"rx-meds\">{items}</ol>\r\n" +
            $"    {(tests == "" ? "" : $"<div class=\"rx-tests\"><span class=\"rx-label\">Tests requested</span><p>{E(tests)}</p></div>")}\r\n" +
            $"    <div class=\"rx-signature\">{qrBlock}<div>\r\n      <span class=\"rx-signature-line\"></span>\r\n" +
            $"      <p class=\"rx-signature-name\">{E(doctor)}</p>\r\n      <p class=\"rx-label\" style=\"margin:0\">Signature</p>\r\n    </div></div>\r\n" +
            $"    {(sample ? "<p class=\"rx-sample-note\">Sample text, to show how a prescription sits under your header.</p>" : "")}\r\n  </div>\r\n</div>\r\n{directions}\r\n</div></div>\r\n</body></html>";
    }

    private static string SlotIcon(string slot, string css) =>
        $"<svg class=\"{css}\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{SlotDrawings[slot]}</svg>";

    /// <summary>The QR code only when it is a bare svg of paths, with no scripts, links, urls or styles; otherwise null.</summary>
    internal static string? SafeQr(string? svg)
    {
        var trimmed = svg?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        if (!Regex.IsMatch(trimmed, "^<svg\\s[^<>]*>(?:<path\\s[^<>]*/>)+</svg>$")
            || Regex.IsMatch(trimmed, "\\son[a-z]*\\s*=|href|url\\s*\\(|javascript:|style\\s*=", RegexOptions.IgnoreCase))
            return null;
        return trimmed;
    }

    private static string PartHtml(DirectionPart part) =>
        E(part.Text) + (part.English ? "<span class=\"dx-en\" title=\"In English\">EN</span>" : "");

    private static string LineHtml(MedicineDirections medicine) =>
        string.Join(" · ", medicine.Line.Select(PartHtml));

    private static string Mark(string? amount) =>
        amount is not null
            ? "<span class=\"dx-dose\">" + E(amount) + "</span>"
            : "<span class=\"dx-none\" aria-label=\"None\"></span>";

    private static string DirectionsBody(string language, IReadOnlyList<MedicineDirections> medicines, string patientName, string date, string doctor, string? qr)
    {
        var words = Directions.Words(language);
        var body = new StringBuilder();
        body.Append($"<div class=\"dx-body\" lang=\"{language}\"><div class=\"dx-top\"><div><h2 class=\"dx-title\">{E(words.Title)}</h2>");
        body.Append($"<p class=\"dx-meta\"><span>{E(words.Label("patient"))}: <strong>{E(patientName)}</strong></span>");
        body.Append($"<span>{E(words.Label("date"))}: <span class=\"tabular\">{E(date)}</span></span></p></div>");
        if (qr is not null)
            body.Append($"<div class=\"dx-qr\"><div class=\"dx-qr-code\">{qr}</div><p>{E(words.Label("scan"))}</p></div>");
        body.Append($"</div><table class=\"dx-table\"><thead><tr><th class=\"dx-med\" scope=\"col\">{E(words.Label("medicine"))}</th>");
        foreach (var slot in Directions.Slots)
            body.Append($"<th class=\"dx-slot-head\" scope=\"col\">{SlotIcon(slot, "dx-slot-icon")}<span>{E(words.Slots[slot])}</span></th>");
        body.Append("</tr></thead><tbody>");
        for (var i = 0; i < medicines.Count; i++)
        {
            var medicine = medicines[i];
            body.Append($"<tr><td class=\"dx-med\"><p class=\"dx-name\">{i + 1}. {E(medicine.Name)}</p><p class=\"dx-line\">{LineHtml(medicine)}</p>");
            foreach (var advice in medicine.Advice)
                body.Append($"<p class=\"dx-advice\">{PartHtml(advice)}</p>");
            body.Append("</td>");
            foreach (var slot in Directions.Slots)
                body.Append($"<td class=\"dx-slot\">{Mark(medicine.Slots[slot])}</td>");
            body.Append("</tr>");
        }
        body.Append("</tbody></table>");
        if (medicines.Any(medicine => medicine.AnyEnglish))
            body.Append($"<p class=\"dx-note\">{E(words.Label("english"))}</p>");
        body.Append($"<p class=\"dx-note\">{E(words.Label("ask"))}</p><p class=\"dx-doctor\">{E(doctor)}</p></div>");
        return body.ToString();
    }

    public static string BuildLabels(ClinicSettings settings, Patient patient, Visit visit,
        IReadOnlyList<StockItem> stock, string language, LabelLayout layout, int start, double zoom = 1)
    {
        language = Directions.AsLanguage(language);
        var words = Directions.Words(language);
        var footer = E($"{patient.FullName} · {PatientDate(visit.VisitDate)} · {settings.ClinicName}");
        var labels = visit.Prescriptions.Select(line => new LabelText(Directions.For(LineOf(line), language), QuantityText(line, stock))).ToList();
        var sheetStyle = $"width:{Mm(layout.PageWidthMm)}mm;height:{Mm(layout.PageHeightMm)}mm;" +
            $"padding-top:{Mm(layout.TopMm)}mm;padding-left:{Mm(layout.LeftMm)}mm;" +
            $"grid-template-columns:repeat({layout.Columns}, {Mm(layout.WidthMm)}mm);grid-auto-rows:{Mm(layout.HeightMm)}mm;" +
            $"column-gap:{Mm(layout.GapXMm)}mm;row-gap:{Mm(layout.GapYMm)}mm;" +
            $"zoom:{zoom.ToString("0.###", CultureInfo.InvariantCulture)}";
        var pages = new StringBuilder();
        foreach (var page in LabelLayouts.Pages(labels, layout, start))
        {
            pages.Append($"<div class=\"lb-page\" style=\"{sheetStyle}\">");
            foreach (var label in page)
            {
                if (label is null)
                {
                    pages.Append("<div class=\"lb-skip\" aria-hidden=\"true\"></div>");
                    continue;
                }
                var directions = label.Directions;
                pages.Append($"<div class=\"lb-label\" lang=\"{language}\"><div class=\"lb-head\">" +
                    $"<p class=\"lb-name\">{E(directions.Name)}</p><p class=\"lb-qty\">{E(label.Quantity)}</p></div><div class=\"lb-grid\">");
                foreach (var slot in Directions.Slots)
                    pages.Append($"<div class=\"lb-slot\"><span class=\"lb-time\">{SlotIcon(slot, "lb-icon")}{E(words.Slots[slot])}</span>{Mark(directions.Slots[slot])}</div>");
                pages.Append($"</div><p class=\"lb-line\">{LineHtml(directions)}</p>");
                if (directions.Advice.Count > 0)
                    pages.Append($"<p class=\"lb-advice\">{string.Join(" · ", directions.Advice.Select(PartHtml))}</p>");
                pages.Append($"<p class=\"lb-foot\">{footer}</p></div>");
            }
            pages.Append("</div>");
        }
        if (labels.Count == 0) pages.Append("<p class=\"lb-empty\">This visit has no medicines.</p>");
        var fontData = FontData();
        var fontStyle = fontData is null ? "" : $"@font-face {{ font-family: \"Public Sans\"; src: url(data:font/ttf;base64,{fontData}) format(\"truetype\"); font-weight: 100 900; }}";
        return $"<!doctype html><html lang=\"{language}\"><head><meta charset=\"utf-8\"><title>Medicine labels</title>\r\n" +
            $"<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; font-src data:; style-src 'unsafe-inline'\">\r\n" +
            $"<style>\r\n  {fontStyle}\r\n  :root {{ color-scheme: light; }}\r\n  * {{ box-sizing: border-box; }}\r\n  html, body {{ margin: 0; background: #dfe6ef; }}\r\n" +
            $"  .lb-desk {{ min-height: 100vh; padding: 24px; }}\r\n" +
            $"  .lb-empty {{ margin: 0; font-family: \"Segoe UI\", sans-serif; color: #64748b; }}\r\n  {DirectionsCss}\r\n  {LabelsCss}\r\n" +
            $"  @page {{ size: {layout.PageCss}; margin: 0; }}\r\n  @media print {{\r\n    html, body {{ background: #fff; }}\r\n    .lb-desk {{ min-height: 0; padding: 0; }}\r\n    .lb-page {{ zoom: 1 !important; }}\r\n  }}\r\n" +
            $"</style></head><body>\r\n<div class=\"lb-desk\"><div class=\"lb-root\">{pages}</div></div>\r\n</body></html>";
    }

    /// <summary>Public Sans as base64, embedded into preview and printed sheets alike; null when the font file cannot be read.</summary>
    internal static string? FontData()
    {
        if (fontTried) return fontData;
        fontTried = true;
        try
        {
            fontData = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "PublicSans.ttf")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            fontData = null;
        }
        return fontData;
    }

    /// <summary>
    /// The Print dialog and the labels dialog for one visit. When the visit has medicines the prescription dialog adds
    /// the directions language, the QR code, the labels, and sending the patient a link to the directions.
    /// </summary>
    private sealed class PrintSession(XamlRoot root, Patient patient, Visit visit, ClinicSettings settings, PrescriptionSetup setup, DateOnly today, IReadOnlyList<StockItem> stock)
    {
        private const double ViewWidth = 560;

        private string? language;
        private bool languageChosen;
        private bool qrChosen;
        private bool qrOn;
        private bool serverTakes;
        private DirectionsLinkInfo? link;
        private string? linkNote;
        private bool sending;
        private bool sent;
        private (string Text, bool Ok)? said;
        private Action? linkArrived;

        private bool HasMedicines => visit.Prescriptions.Count > 0;

        private string PatientLanguage => link?.Language ?? "en";

        public void Connect(bool takes)
        {
            serverTakes = takes;
            if (!HasMedicines || !takes)
                return;
            if (patient.ServerId is not { } patientId || visit.ServerId is not { } visitId)
            {
                linkNote = "The QR code and sending to the patient's phone work once this visit has synced.";
                return;
            }
            if (!PageKit.Online || AppServices.Current.Records is not { } api)
            {
                linkNote = "The QR code and sending to the patient's phone need a connection to Ixralio.";
                return;
            }
            _ = ReadLinkAsync(api, patientId, visitId);
        }

        private async Task ReadLinkAsync(RecordsApi api, int patientId, int visitId)
        {
            try
            {
                link = await api.GetDirectionsAsync(patientId, visitId, CancellationToken.None);
                if (!languageChosen && link.Language is "si" or "ta")
                    language = link.Language;
                if (!qrChosen)
                    qrOn = link.QrSvg is not null && link.Language != "en";
            }
            catch (RecordsProblem problem)
            {
                linkNote = problem.Message;
            }
            catch (NotLinkedException)
            {
                linkNote = "The QR code and sending to the patient's phone need a connection to Ixralio.";
            }
            linkArrived?.Invoke();
        }

        private string Html(double zoom) =>
            Build(settings, setup, patient, visit, today, zoom, stock, false, new PrintExtras(language, qrOn ? link?.QrSvg : null, language ?? PatientLanguage));

        /// <summary>Shows the prescription; true when the user asked for the labels.</summary>
        public async Task<bool> ShowPrescriptionAsync()
        {
            var zoom = FitZoom(setup.Paper, ViewWidth);
            var view = Preview(() => Html(zoom));
            view.Width = ViewWidth;
            view.Height = HasMedicines ? 500 : 620;
            var stack = new StackPanel { Spacing = 10, Width = ViewWidth };
            var toLabels = false;
            var dialog = new AppDialog
            {
                XamlRoot = root,
                Title = "Prescription",
                Note = patient.FullName,
                Glyph = "\uE749",
                MaxDialogWidth = 680,
                Content = stack,
                PrimaryButtonText = "Print",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Primary,
            };

            void Reload()
            {
                if (view.CoreWebView2 is not null)
                    view.NavigateToString(Html(zoom));
            }

            if (HasMedicines)
            {
                var quiet = false;
                var sheet = new ComboBox
                {
                    ItemsSource = new[] { "None", "English", "Sinhala", "Tamil" },
                    MinWidth = 120,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetName(sheet, "Directions for the patient");
                var sheetRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                sheetRow.Children.Add(new TextBlock { Text = "Directions for the patient", VerticalAlignment = VerticalAlignment.Center });
                sheetRow.Children.Add(sheet);
                var qr = new CheckBox { Content = "QR code to the directions", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
                var labels = BarButton("tags", "Labels for the medicines");
                var send = BarButton("send", "Send to the patient's phone");
                var choices = new WrapPanel { HorizontalSpacing = 14, VerticalSpacing = 6 };
                choices.Children.Add(sheetRow);
                choices.Children.Add(qr);
                var actions = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 6 };
                actions.Children.Add(labels);
                actions.Children.Add(send);
                var note = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                var warning = new InfoBar { Severity = InfoBarSeverity.Warning, IsClosable = false };
                stack.Children.Add(choices);
                stack.Children.Add(actions);
                stack.Children.Add(note);
                stack.Children.Add(warning);

                void Refresh()
                {
                    quiet = true;
                    sheet.SelectedIndex = language is null ? 0 : Array.IndexOf(SheetLanguages, language) + 1;
                    qr.IsChecked = qrOn;
                    quiet = false;
                    qr.Visibility = link?.QrSvg is not null ? Visibility.Visible : Visibility.Collapsed;
                    send.Visibility = serverTakes ? Visibility.Visible : Visibility.Collapsed;
                    send.IsEnabled = link is { CannotMessage: null } && !sending && !sent;
                    ToolTipService.SetToolTip(send, link is { CannotMessage: null } ? $"Sends the patient a link to these directions, in {LanguageName(link.Language)}" : null);
                    var (text, ok) = said ?? (linkNote ?? (link?.CannotMessage is { } sentence ? $"Cannot message the patient: {sentence}." : ""), true);
                    note.Text = sending ? "Sending…" : text;
                    note.Foreground = !said.HasValue || sending ? Ui.Brush("#64748B") : Ui.Brush(ok ? "#047857" : "#B91C1C");
                    note.FontWeight = said.HasValue && !said.Value.Ok ? FontWeights.Medium : FontWeights.Normal;
                    note.Visibility = Ui.Shown(note.Text);
                    var unverified = language is not null && !Directions.Checked(language);
                    warning.IsOpen = unverified;
                    if (unverified)
                    {
                        var english = visit.Prescriptions.Any(line => Directions.For(LineOf(line), language!).AnyEnglish);
                        warning.Message = $"The {LanguageName(language)} wording comes from a fixed list that a native speaker has not checked yet. Read the sheet before you hand it over.{(english ? " Anything not on the list stays in English, marked EN." : "")}";
                    }
                }

                sheet.SelectionChanged += (_, _) =>
                {
                    if (quiet)
                        return;
                    language = sheet.SelectedIndex is > 0 and <= 3 ? SheetLanguages[sheet.SelectedIndex - 1] : null;
                    languageChosen = true;
                    Refresh();
                    Reload();
                };
                qr.Click += (_, _) =>
                {
                    qrOn = qr.IsChecked == true;
                    qrChosen = true;
                    Reload();
                };
                labels.Click += (_, _) =>
                {
                    toLabels = true;
                    dialog.Hide();
                };
                send.Click += (async (_, _) =>
                {
                    if (sending || link is not { CannotMessage: null } ready || patient.ServerId is not { } patientId || visit.ServerId is not { } visitId)
                        return;
                    if (AppServices.Current.Records is not { } api || !PageKit.Online)
                    {
                        said = ("This needs a connection to Ixralio.", false);
                        Refresh();
                        return;
                    }
                    sending = true;
                    said = null;
                    Refresh();
                    try
                    {
                        var outcome = await api.SendDirectionsAsync(patientId, visitId, CancellationToken.None);
                        said = ($"{outcome.TrimEnd('.')}, in {LanguageName(ready.Language)}.", true);
                        sent = true;
                    }
                    catch (RecordsProblem problem)
                    {
                        said = (problem.Message, false);
                    }
                    catch (NotLinkedException)
                    {
                        said = ("This needs a connection to Ixralio.", false);
                    }
                    sending = false;
                    Refresh();
                });
                linkArrived = () =>
                {
                    Refresh();
                    Reload();
                };
                Refresh();
            }

            stack.Children.Add(new Border { CornerRadius = new CornerRadius(6), Child = view });
            dialog.PrimaryButtonClick += (_, args) =>
            {
                args.Cancel = true;
                view.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            };
            await dialog.ShowAsync();
            linkArrived = null;
            return toLabels;
        }

        /// <summary>Shows the medicine labels; true when the user asked to go back to the prescription.</summary>
        public async Task<bool> ShowLabelsAsync()
        {
            var labelLanguage = language ?? PatientLanguage;
            var layout = LabelLayouts.Find(await App.Data(store => store.LabelLayout));
            var start = 1;

            double LabelsZoom() => Math.Clamp(494 / (layout.PageWidthMm * 96 / 25.4), 0.3, 1.25);
            string LabelsHtml() => BuildLabels(settings, patient, visit, stock, labelLanguage, layout, start, LabelsZoom());

            var view = Preview(LabelsHtml);
            view.Width = ViewWidth;
            view.Height = 470;
            var count = visit.Prescriptions.Count;
            var back = false;
            var stack = new StackPanel { Spacing = 10, Width = ViewWidth };
            var dialog = new AppDialog
            {
                XamlRoot = root,
                Title = "Medicine labels",
                Note = $"{patient.FullName}, {PatientDate(visit.VisitDate)}",
                Glyph = "tags",
                MaxDialogWidth = 680,
                Content = stack,
                PrimaryButtonText = count == 1 ? "Print 1 label" : $"Print {count} labels",
                SecondaryButtonText = "Back to the prescription",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = count > 0,
            };
            var languages = new ComboBox
            {
                Header = "Language",
                ItemsSource = new[] { "English", "Sinhala", "Tamil" },
                SelectedIndex = Array.IndexOf(SheetLanguages, labelLanguage),
                MinWidth = 120,
            };
            var stocks = new ComboBox
            {
                Header = "Labels",
                ItemsSource = LabelLayouts.All.Select(option => option.Label).ToList(),
                SelectedIndex = LabelLayouts.All.ToList().IndexOf(layout),
            };
            var first = new ComboBox { Header = "Start at label", MinWidth = 90 };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(languages);
            row.Children.Add(stocks);
            row.Children.Add(first);
            var hint = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("#64748B") };
            var warning = new InfoBar { Severity = InfoBarSeverity.Warning, IsClosable = false };
            stack.Children.Add(row);
            stack.Children.Add(hint);
            stack.Children.Add(warning);
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(6), Child = view });
            var quiet = false;

            void Reload()
            {
                if (view.CoreWebView2 is not null)
                    view.NavigateToString(LabelsHtml());
            }

            void Refresh()
            {
                quiet = true;
                first.ItemsSource = Enumerable.Range(1, layout.PerPage).ToList();
                first.SelectedIndex = start - 1;
                quiet = false;
                first.Visibility = layout.PerPage > 1 ? Visibility.Visible : Visibility.Collapsed;
                hint.Text = (layout.PerPage > 1 ? "Skip the labels already used on a sheet. " : "") + "Print at actual size (100%), with no margins.";
                var unverified = !Directions.Checked(labelLanguage);
                warning.IsOpen = unverified;
                if (unverified)
                {
                    var english = visit.Prescriptions.Any(line => Directions.For(LineOf(line), labelLanguage).AnyEnglish);
                    warning.Message = $"The {LanguageName(labelLanguage)} wording comes from a fixed list that a native speaker has not checked yet. Read the labels before you hand them over.{(english ? " Anything not on the list stays in English, marked EN." : "")}";
                }
            }

            languages.SelectionChanged += (_, _) =>
            {
                if (languages.SelectedIndex < 0)
                    return;
                labelLanguage = SheetLanguages[languages.SelectedIndex];
                Refresh();
                Reload();
            };
            stocks.SelectionChanged += (async (_, _) =>
            {
                if (stocks.SelectedIndex < 0)
                    return;
                layout = LabelLayouts.All[stocks.SelectedIndex];
                start = 1;
                Refresh();
                Reload();
                var key = layout.Key;
                await App.Data(store => store.LabelLayout = key);
            });
            first.SelectionChanged += (_, _) =>
            {
                if (quiet || first.SelectedIndex < 0)
                    return;
                start = first.SelectedIndex + 1;
                Reload();
            };
            dialog.PrimaryButtonClick += (_, args) =>
            {
                args.Cancel = true;
                view.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            };
            dialog.SecondaryButtonClick += (_, _) => back = true;
            Refresh();
            await dialog.ShowAsync();
            return back;
        }

        private static Button BarButton(string icon, string text)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(Ui.Icon(icon, 14, null));
            content.Children.Add(new TextBlock { Text = text });
            var button = new Button { Content = content };
            AutomationProperties.SetName(button, text);
            return button;
        }
    }
}
