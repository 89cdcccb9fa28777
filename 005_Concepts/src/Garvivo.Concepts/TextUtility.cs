/*
 * Word helpers that split only on the space character, so tabs and newlines count as word
 * characters. ForEachWord fills the caller's buffer with each word and passes the word's start
 * index to the action: for '  ab c' it calls the action with 2 while the buffer holds 'ab', then
 * with 5 while it holds 'c'. WordCount counts the same words and returns 2 there.
 */
namespace Garvivo.Concepts;

using System;
using System.Text;

public static class TextUtility {
    /// <summary>
    /// Any count other than 1, including 0 and negatives, appends 's'.
    /// </summary>
    public static string Pluralize(int num, string word) { return num == 1 ? word : $"{word}s"; }

    public static void ForEachWord(string wordString, StringBuilder buffer, Action<int> action) {
        buffer.Length = 0;

        var charIndex = -1;

        for (var i = 0; i < wordString.Length; i++) {
            if (wordString[i] == ' ') {
                if (buffer.Length > 0) {
                    action(charIndex);

                    buffer.Length = 0;
                    charIndex     = -1;
                }
            }
            else {
                if (charIndex == -1)
                    charIndex = i;

                buffer.Append(wordString[i]);
            }
        }

        if (buffer.Length > 0) {
            action(charIndex);

            buffer.Length = 0;
        }
    }

    public static int WordCount(string wordString) {
        var inWord    = false;
        var wordCount = 0;

        for (var i = 0; i < wordString.Length; i++) {
            if (wordString[i] == ' ') {
                if (inWord) {
                    wordCount++;
                    inWord = false;
                }
            }
            else {
                inWord = true;
            }
        }

        if (inWord)
            wordCount++;

        return wordCount;
    }
}
