using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Services;

// Fills an AutoSuggestBox's list from saved names as the person types: names starting with the
// typed text come first, then names that contain it anywhere.
public static class Suggestions {
    /// <summary>
    /// source is read again on each keystroke, so later edits to that same list show up on the next
    /// key.
    /// </summary>
    public static void Attach(AutoSuggestBox box, IReadOnlyList<string> source, int minLength = 1,
        int take = 8) {
        var shown = new ObservableCollection<string>();
        box.ItemsSource = shown;
        box.TextChanged += (_, args) => {
            // Only refilter on what the person typed; a chosen suggestion written back into the
            // box shouldn't reopen the list.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) {
                return;
            }
            var typed = box.Text.Trim();
            // With "an" typed, "Anna" comes before "Joanna". Distinct keeps the first of names
            // that differ only by case, and Take caps the list. Text shorter than minLength
            // empties it.
            var matches = typed.Length < minLength ? new List<string>()
                : source.Where(name => name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    .Concat(source.Where(name => !name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                        && name.Contains(typed, StringComparison.OrdinalIgnoreCase)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(take)
                    .ToList();
            // A single exact match adds nothing to what was already typed, so show no list.
            if (matches.Count == 1 && string.Equals(matches[0], typed, StringComparison.OrdinalIgnoreCase)) {
                matches.Clear();
            }
            // Update shown in place rather than replacing ItemsSource, so an open list isn't
            // swapped out mid-selection.
            for (var i = shown.Count - 1; i >= 0; i--) {
                if (!matches.Contains(shown[i])) {
                    shown.RemoveAt(i);
                }
            }
            for (var i = 0; i < matches.Count; i++) {
                if (i >= shown.Count || shown[i] != matches[i]) {
                    // Slots before i already hold matches[0..i-1] and matches has no duplicates,
                    // so any existing copy lies after i.
                    var existing = shown.IndexOf(matches[i]);
                    if (existing >= 0) {
                        shown.Move(existing, i);
                    } else {
                        shown.Insert(i, matches[i]);
                    }
                }
            }
            // Open the list only when there is something to show.
            box.IsSuggestionListOpen = shown.Count > 0;
        };
    }

}
