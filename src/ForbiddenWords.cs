using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Rude words that may not be used in a slime's label. The list is Resources/ForbiddenWords, one
/// word a line.
/// </summary>
public static class ForbiddenWords {

    static List<string> words;

    /// <summary>
    /// Case-insensitive. With anywhere, a word counts wherever it appears in the text, inside other
    /// words too (the only way for scripts written without spaces); otherwise only whole words count.
    /// </summary>
    public static bool isForbidden(string text, bool anywhere) {
        if (string.IsNullOrEmpty(text)) return false;
        if (words == null) {
            TextAsset list = Resources.Load<TextAsset>("ForbiddenWords");
            words = list == null ? new List<string>() : list.text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToList();
        }
        string lower = text.ToLowerInvariant();
        if (anywhere) return words.Any(w => lower.Contains(w));
        string[] textWords = lower.Split(lower.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);
        return textWords.Any(words.Contains);
    }
}
