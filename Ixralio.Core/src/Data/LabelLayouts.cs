namespace Ixralio.Core.Data;
public sealed record LabelLayout(
        string Key, string Label, string PageCss, double PageWidthMm, double PageHeightMm,
        int Columns, int Rows,
        double WidthMm, double HeightMm, double TopMm, double LeftMm, double GapXMm, double GapYMm)
{
    public int PerPage => Columns * Rows;
}

public static class LabelLayouts
{
    public static readonly IReadOnlyList<LabelLayout> All =
    [
        new("roll", "Label printer, 70 × 40 mm", "70mm 40mm", 70, 40, 1, 1, 70, 40, 0, 0, 0, 0),
        new("a4x14", "A4 sheet of 14 (99.1 × 38.1 mm)", "A4", 210, 297, 2, 7, 99.1, 38.1, 15.15, 4.65, 2.5, 0),
        new("a4x21", "A4 sheet of 21 (63.5 × 38.1 mm)", "A4", 210, 297, 3, 7, 63.5, 38.1, 15.15, 7.2, 2.5, 0),
    ];

    public static LabelLayout Find(string key) =>
        All.FirstOrDefault(layout => layout.Key == key) ?? All[0];

    /// <summary>Spread labels over label sheets; `start` is the 1-based position the first label takes on a sheet,
    /// so the positions before it stay blank for re-printing a sheet that is only partly used.</summary>
    public static List<List<T>> Pages<T>(IReadOnlyList<T> labels, LabelLayout layout, int start = 1) where T : class
    {
        int perPage = layout.PerPage;
        // Start is clamped to 1..PerPage, so a4x14 with start 20 gives offset 13; single-cell
        // layouts ignore start.
        int offset = perPage > 1 ? Math.Min(Math.Max(1, start), perPage) - 1 : 0;
        // Blank positions are null entries, so the first page can hold nulls, and with an offset
        // even an empty list yields one page.
        var cells = Enumerable.Repeat<T?>(null, offset).Concat(labels).ToList();
        var pages = new List<List<T>>();
        for (int index = 0; index < cells.Count; index += perPage)
        {
            // The last page can be shorter than PerPage.
            pages.Add(cells.GetRange(index, Math.Min(perPage, cells.Count - index))!);
        }
        return pages;
    }
}
