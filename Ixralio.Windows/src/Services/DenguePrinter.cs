using System.Net;
using System.Text;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Windows.Services;

/// <summary>
/// The dengue documents, rendered as self-contained, print-ready HTML pages: the patient's plan
/// through <see cref="BuildPlan"/>, the notification of a communicable disease through
/// <see cref="BuildNotice"/>. Every visible line is passed through <see cref="E"/>.
/// </summary>
public static class DenguePrinter
{
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>
    /// The notification form's fields, filled from the dengue notice. The parent or guardian and
    /// the MOH area are left blank to be written by hand.
    /// </summary>
    public static NoticeForm FormFor(DengueNotice notice)
    {
        var labBits = new[]
        {
            notice.LatestDay is { } day && notice.LatestText is { } count
                ? $"Full blood count on {Dengue.LongDay(day)} (day {notice.LatestFeverDay} of fever): {count}."
                : null,
            notice.Lowest is { } p ? $"Lowest platelet count {p.Text} ×10⁹/L on day {p.FeverDay}." : null,
        };

        var lines = new List<string>();
        lines.AddRange(new[]
        {
            notice.ClinicAddress,
            notice.ClinicPhone is { } phone ? "Telephone " + phone : null,
        }.OfType<string>());

        return new NoticeForm(
            Institution: notice.ClinicName,
            InstitutionLines: new EquatableList<string>(lines),
            Disease: "Dengue fever",
            Onset: Dengue.LongDay(notice.OnsetDay),
            FirstSeen: $"{Dengue.LongDay(notice.FirstSeenDay)} (day {notice.FirstSeenFeverDay} of fever)",
            PatientName: notice.PatientName,
            Guardian: notice.Child ? "" : null,
            Age: notice.Age,
            Sex: notice.Gender,
            Address: notice.Address,
            Phone: notice.Phone,
            Lab: string.Join(" ", labBits.Where(part => part is not null)),
            MohArea: "",
            DoctorName: notice.DoctorName,
            DoctorRole: notice.DoctorRole,
            Date: Dengue.LongDay(notice.Today));
    }

    /// <summary>The patient's plan: the blood-count days, the warning signs and the advice, in the sheet's language.</summary>
    public static string BuildPlan(
        ClinicSettings settings,
        PrescriptionSetup setup,
        DengueWatch watch,
        DengueSheet sheet,
        string patientName,
        double zoom = 1)
    {
        var text = sheet.Text;
        var practitioner = string.IsNullOrEmpty(settings.PractitionerName)
            ? AppServices.Current.DoctorName ?? ""
            : settings.PractitionerName;

        var body = new StringBuilder();
        body.Append($"<div class=\"dg-body\" lang=\"{E(sheet.Language)}\">");

        body.Append("<div class=\"dg-top\"><div>");
        body.Append($"<p class=\"dg-title\">{E(T("title", text))}</p>");
        body.Append($"<p class=\"dg-for\">{E(Fill("for", "name", patientName, text))}</p>");
        body.Append($"<p class=\"dg-day\">{E(Fill("day", "n", watch.FeverDay.ToString(), text))}</p>");
        body.Append($"<p class=\"dg-began\">{E(Fill("began", "date", Dengue.PatientDay(watch.OnsetDay), text))}</p>");
        body.Append("</div>");
        if (sheet.QrSvg is { } qr)
        {
            body.Append($"<div class=\"dx-qr\"><div class=\"dx-qr-code\">{qr}</div>" +
                        $"<p>{E(T("scan", text))}</p></div>");
        }
        body.Append("</div>");

        if (watch.Schedule.Count > 0)
        {
            body.Append($"<p class=\"dg-h\">{E(T("fbcTitle", text))}</p>" +
                        $"<p class=\"dg-p\">{E(T("fbcBody", text))}</p><ul class=\"dg-days\">");
            foreach (var date in watch.Schedule)
            {
                var here = date.When == "today" ? " · " + E(T("today", text)) : "";
                body.Append($"<li data-when=\"{E(date.When)}\">" +
                            $"<strong>{E(Fill("fbcDay", "n", date.FeverDay.ToString(), text))}</strong>" +
                            $"<span>{E(Dengue.PatientDay(date.Day))}{here}</span></li>");
            }
            body.Append("</ul>");
            if (watch.AskResults)
                body.Append($"<p class=\"dg-p\">{E(T("askNote", text))}</p>");
        }

        body.Append($"<p class=\"dg-settle\">{E(T("settle", text))}</p>");

        body.Append("<div class=\"dg-warning\">");
        body.Append($"<p class=\"dg-h\">{E(T("warningTitle", text))}</p><ul class=\"dg-list\">");
        foreach (var sign in sheet.WarningSigns) body.Append($"<li>{E(sign)}</li>");
        body.Append($"</ul></div><p class=\"dg-h\">{E(T("adviceTitle", text))}</p><ul class=\"dg-list\">");
        foreach (var advice in sheet.Advice) body.Append($"<li>{E(advice)}</li>");
        body.Append("</ul>");

        if (sheet.PartlyEnglish)
            body.Append($"<p class=\"dg-note\">{E(T("english", text))}</p>");

        var phone = settings.ClinicPhone;
        var foot = phone is { Length: > 0 } ? E(Fill("call", "phone", phone, text)) : "";
        body.Append($"<div class=\"dg-foot\"><span>{foot}</span><span>{E(practitioner)}</span></div></div>");

        return Page(settings, setup, T("title", text), body.ToString(), zoom);
    }

    /// <summary>
    /// The notification of a communicable disease (H 544), laid out as the form itself, with ruled
    /// blanks wherever a field has no answer.
    /// </summary>
    public static string BuildNotice(
        ClinicSettings settings,
        PrescriptionSetup setup,
        NoticeForm form,
        double zoom = 1)
    {
        var institution = E(form.Institution) + string.Concat(
            form.InstitutionLines.Select(line => "<span class=\"dg-sub\">" + E(line) + "</span>"));

        var rows = new List<(string Label, string Value)>
        {
            ("Name of the institution", institution),
            ("Disease", FilledIn(form.Disease)),
            ("Date of onset", E(form.Onset)),
            ("Date first seen", E(form.FirstSeen)),
            ("Name of the patient", E(form.PatientName)),
        };
        if (form.Guardian is not null) rows.Add(("Name of the parent or guardian", FilledIn(form.Guardian)));
        rows.Add(("Age and sex", E(form.Sex.Trim() == "" ? form.Age : form.Age + ", " + form.Sex.Trim().ToLowerInvariant())));
        rows.Add(("Home address", FilledIn(form.Address, 2)));
        rows.Add(("Telephone", FilledIn(form.Phone)));
        rows.Add(("Laboratory findings", FilledIn(form.Lab, 2)));
        rows.Add(("MOH area", FilledIn(form.MohArea)));

        var body = new StringBuilder("<div class=\"dg-body\">");
        body.Append("<p class=\"dg-form-title\">Notification of a communicable disease</p>");
        body.Append("<p class=\"dg-form-sub\">H 544 · To the Medical Officer of Health of the area where the patient lives</p>" +
                    "<table class=\"dg-fields\"><tbody>");
        foreach (var (label, value) in rows)
            body.Append($"<tr><th scope=\"row\">{E(label)}</th><td>{value}</td></tr>");
        body.Append("</tbody></table>");

        var role = form.DoctorRole.Trim();
        body.Append(
            $"<div class=\"rx-signature dg-signature\"><p class=\"dg-date\">Date: {E(form.Date)}</p><div>" +
            "<span class=\"rx-signature-line\"></span>");
        body.Append($"<p class=\"rx-signature-name\">{E(form.DoctorName)}</p>");
        if (role != "") body.Append($"<p class=\"rx-signature-role\">{E(role)}</p>");
        body.Append("<p class=\"rx-label\" style=\"margin:0\">Notified by: signature and stamp</p></div></div></div>");

        return Page(settings, setup, "Notification of a communicable disease", body.ToString(), zoom);
    }

    private static string Page(
        ClinicSettings settings,
        PrescriptionSetup setup,
        string title,
        string body,
        double zoom)
    {
        var practitioner = AppServices.Current.DoctorName is { Length: > 0 } d ? d : settings.PractitionerName;
        var header = setup.HeaderHtml.Trim();
        var headerSection =
            $"<div class=\"rx-header\">{(header != "" ? header : ClinicStore.StarterHeader(settings.ClinicName, practitioner))}</div>";

        // An inlined copy of Public Sans so the document needs no network — and bounded, so a
        // header that still embeds a photo cannot bloat every printed page.
        var font = header.Length < 1400000
            ? PrescriptionPrinter.FontData() : null;
        var fontRule = font is null
            ? ""
            : $"@font-face {{ font-family: \"Public Sans\"; src: url(data:font/ttf;base64,{font}) " +
              "format(\"truetype\"); font-weight: 100 900; }";

        var width = PrescriptionPrinter.PaperWidth(setup.Paper);
        var compact = width < 160 ? " data-small" : "";
        const string scriptFonts =
            "\"Nirmala UI\", \"Iskoola Pota\", \"Latha\", \"Noto Sans Sinhala\", \"Noto Sans Tamil\", " +
            "\"Segoe UI\", system-ui, sans-serif";

        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>{{E(title)}}</title>
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src data:; font-src data:; style-src 'unsafe-inline'">
            <style>
              {{fontRule}}
              :root { color-scheme: light; }
              * { box-sizing: border-box; }
              html, body { margin: 0; background: #dfe6ef; }
              .rx-desk { min-height: 100vh; padding: 24px; }
              .rx-print-root { width: fit-content; margin-inline: auto; }
              .rx-sheet { display: flex; flex-direction: column; background: #fff; color: #111827;
                  box-shadow: 0 6px 30px rgb(15 30 55 / 0.18); font-family: "Segoe UI", Arial, sans-serif; }
              .rx-header { min-height: 1.5rem; }
              .rx-header p { margin: 0 0 0.35em; }
              .rx-header img { max-width: 100%; height: auto !important; }
              .rx-header table { max-width: 100%; }
              .rx-header hr { margin: 0.5em 0; border: 0; border-top: 1px solid #9ca3af; }
              .rx-signature { display: flex; justify-content: flex-end; margin-top: auto; padding-top: 16mm;
                  break-inside: avoid; }
              .rx-signature > div { min-width: 55mm; text-align: center; }
              .rx-signature-line { display: block; border-top: 0.75pt solid #111827; }
              .rx-signature-name { margin: 1.5mm 0 0.3mm !important; font-size: 10pt; font-weight: 600; }
              .rx-signature-role { margin: 0 0 0.6mm !important; font-size: 9pt; color: #374151; }
              .rx-label { display: block; font-size: 7pt; font-weight: 600; letter-spacing: 0.08em;
                  text-transform: uppercase; color: #6b7280; }
              .dx-qr { flex: none; width: 24mm; text-align: center; }
              .dx-qr-code svg { display: block; width: 24mm; height: 24mm; }
              .dx-qr p { margin: 1mm 0 0 !important; font-size: 6.5pt; line-height: 1.25; color: #4b5563; }
              .dg-body { display: flex; flex: 1; flex-direction: column; margin-top: 6mm;
                  font-family: "Public Sans", {{scriptFonts}};
                  font-size: 10.5pt; line-height: 1.45; color: #111827; }
              .dg-body p { margin: 0; }
              .dg-top { display: flex; align-items: flex-start; justify-content: space-between; gap: 6mm;
                  border-bottom: 0.75pt solid #111827; padding-bottom: 3mm; }
              .dg-title { font-size: 15pt; font-weight: 700; line-height: 1.25; }
              .dg-for { margin-top: 1mm !important; color: #374151; }
              .dg-day { margin-top: 2.5mm !important; font-size: 12.5pt; font-weight: 700; }
              .dg-began { margin-top: 0.5mm !important; font-variant-numeric: tabular-nums; }
              .dg-h { margin-top: 4.5mm !important; font-size: 11.5pt; font-weight: 700; }
              .dg-p { margin-top: 1mm !important; }
              .dg-days { display: flex; flex-wrap: wrap; gap: 2mm; margin: 2.5mm 0 0; padding: 0; list-style: none; }
              .dg-days li { min-width: 25mm; border: 0.75pt solid #111827; border-radius: 1.5mm;
                  padding: 1.2mm 2.5mm; font-variant-numeric: tabular-nums; }
              .dg-days strong { display: block; font-size: 10.5pt; }
              .dg-days span { font-size: 9.5pt; color: #374151; }
              .dg-days li[data-when="past"] { border-style: dashed; border-color: #9ca3af; color: #6b7280; }
              .dg-days li[data-when="today"] { border-width: 1.5pt; }
              .dg-settle { margin-top: 4mm !important; font-weight: 600; }
              .dg-warning { margin-top: 4mm; border: 1.5pt solid #111827; border-radius: 2mm;
                  padding: 2.5mm 4mm 3mm; break-inside: avoid; }
              .dg-warning .dg-h { margin-top: 0 !important; }
              .dg-list { margin: 1.5mm 0 0; padding-left: 5mm; }
              .dg-list li { margin: 0.6mm 0; }
              .dg-note { margin-top: 3mm !important; font-size: 8.5pt; color: #4b5563; }
              .dg-foot { display: flex; justify-content: space-between; gap: 6mm; margin-top: auto;
                  padding-top: 5mm; font-size: 9.5pt; font-weight: 600; color: #374151; }
              .dg-form-title { text-align: center; font-size: 13pt; font-weight: 700; letter-spacing: 0.06em;
                  text-transform: uppercase; }
              .dg-form-sub { margin-top: 1mm !important; text-align: center; font-size: 9.5pt; color: #374151; }
              .dg-fields { width: 100%; margin-top: 5mm; border-collapse: collapse; }
              .dg-fields th { width: 50mm; padding: 2.4mm 3mm 2.4mm 0; border-bottom: 0.5pt solid #d1d5db;
                  font-size: 9pt; font-weight: 600; color: #374151; text-align: left; vertical-align: top; }
              .dg-fields td { padding: 2.4mm 0; border-bottom: 0.5pt solid #d1d5db; font-weight: 500;
                  vertical-align: top; white-space: pre-line; overflow-wrap: anywhere; }
              .dg-sub { display: block; font-size: 9.5pt; font-weight: 400; color: #374151; }
              .dg-blank { display: block; height: 5mm; border-bottom: 0.5pt dotted #6b7280; }
              .dg-signature { justify-content: space-between; align-items: flex-end; }
              .dg-date { font-variant-numeric: tabular-nums; }
              .dg-sheet { box-decoration-break: clone; -webkit-box-decoration-break: clone; }
              .dg-list li, .dg-fields tr { break-inside: avoid; }
              .dg-sheet[data-small] .dg-body { margin-top: 4mm; font-size: 9pt; line-height: 1.35; }
              .dg-sheet[data-small] .dg-title { font-size: 12.5pt; }
              .dg-sheet[data-small] .dg-day { margin-top: 1.5mm !important; font-size: 10.5pt; }
              .dg-sheet[data-small] .dg-h { margin-top: 3mm !important; font-size: 10pt; }
              .dg-sheet[data-small] .dg-days { gap: 1.5mm; margin-top: 1.5mm; }
              .dg-sheet[data-small] .dg-days li { min-width: 19mm; padding: 0.8mm 2mm; }
              .dg-sheet[data-small] .dg-days strong { font-size: 9pt; }
              .dg-sheet[data-small] .dg-days span { font-size: 8pt; }
              .dg-sheet[data-small] .dg-settle { margin-top: 3mm !important; }
              .dg-sheet[data-small] .dg-warning { margin-top: 3mm; padding: 1.8mm 3mm 2.2mm; }
              .dg-sheet[data-small] .dg-list { margin-top: 1mm; padding-left: 4mm; }
              .dg-sheet[data-small] .dg-list li { margin: 0.3mm 0; }
              .dg-sheet[data-small] .dg-foot { padding-top: 3mm; font-size: 8.5pt; }
              .dg-sheet[data-small] .dx-qr { width: 19mm; }
              .dg-sheet[data-small] .dx-qr-code svg { width: 19mm; height: 19mm; }
              .dg-sheet[data-small] .dg-form-title { font-size: 11pt; }
              .dg-sheet[data-small] .dg-fields { margin-top: 3mm; }
              .dg-sheet[data-small] .dg-fields th { width: 34mm; padding: 1.6mm 2mm 1.6mm 0; font-size: 8pt; }
              .dg-sheet[data-small] .dg-fields td { padding: 1.6mm 0; }
              .dg-sheet[data-small] .dg-blank { height: 4mm; }
              .dg-sheet[data-small] .rx-signature { padding-top: 10mm; }
              @media print {
                html, body { background: #fff; }
                .rx-desk { min-height: 0; padding: 0; }
                .rx-print-root { width: auto; margin: 0; }
                .rx-sheet { zoom: 1 !important; box-shadow: none !important; }
              }
            </style>
            <style id="rx-page">{{PrescriptionPrinter.PageRule(setup)}}</style></head><body>
            <div class="rx-desk"><div class="rx-print-root">
            <div class="rx-sheet dg-sheet"{{compact}} style="{{PrescriptionPrinter.SheetStyle(setup, zoom)}}">
              {{headerSection}}
              {{body}}
            </div>
            </div></div>
            </body></html>
            """;
    }

    private static string T(string key, IReadOnlyDictionary<string, string> text) =>
        text.GetValueOrDefault(key, "");

    /// <summary>The sheet's text for <paramref name="key"/>, with one placeholder filled in.</summary>
    private static string Fill(string key, string name, string value, IReadOnlyDictionary<string, string> text) =>
        Dengue.Fill(T(key, text), new Dictionary<string, string> { [name] = value });

    /// <summary>The form's own answer when it has one; otherwise ruled lines to write it by hand.</summary>
    internal static string FilledIn(string? text, int lines = 1) =>
        text is { } value && value.Trim() != ""
            ? E(value.Trim())
            : string.Concat(Enumerable.Repeat("<span class=\"dg-blank\"></span>", lines));

    /// <summary>The fields of the notification form.</summary>
    /// <param name="Institution">The clinic's name.</param>
    /// <param name="InstitutionLines">The address and number printed beneath it.</param>
    /// <param name="Disease">What the patient has — dengue fever.</param>
    /// <param name="Onset">When the fever began.</param>
    /// <param name="FirstSeen">When the doctor first saw the patient, with the day of fever.</param>
    /// <param name="PatientName">The patient's name.</param>
    /// <param name="Guardian">The name of the parent or guardian — asked of a child only.</param>
    /// <param name="Age">The patient's age.</param>
    /// <param name="Sex">The patient's sex.</param>
    /// <param name="Address">The patient's home address.</param>
    /// <param name="Phone">The patient's number.</param>
    /// <param name="Lab">The latest blood count and the lowest platelet count.</param>
    /// <param name="MohArea">Left blank to be written by hand.</param>
    /// <param name="DoctorName">The signing practitioner.</param>
    /// <param name="DoctorRole">The practitioner's role.</param>
    /// <param name="Date">The day the form is completed.</param>
    public sealed record NoticeForm(
        string Institution,
        IReadOnlyList<string> InstitutionLines,
        string Disease,
        string Onset,
        string FirstSeen,
        string PatientName,
        string? Guardian,
        string Age,
        string Sex,
        string Address,
        string Phone,
        string Lab,
        string MohArea,
        string DoctorName,
        string DoctorRole,
        string Date);
}
