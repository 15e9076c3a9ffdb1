/*
 * Converts a transcription result into Term items and holds the JSON options used to read saved
 * results.
 */
using Devmasters.SpeechToText;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelriNia.SpeechToText;

public static class Extensions
{
    /// <summary>
    /// Case-insensitive names and field inclusion let saved JSON fill the lower-case model
    /// properties; File.FromFile reuses these options.
    /// </summary>
    internal static JsonSerializerOptions jSerOptions = new JsonSerializerOptions()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true
    };

    public static IEnumerable<Term> ToTerms(this TranscribeResult data)
    {
        if (data?.utterances == null)
            return Enumerable.Empty<Term>();

        if (!data.utterances.Any())
            return Enumerable.Empty<Term>();

        Term[] terms = null;

        // With word timestamps, each word becomes a Space term carrying its start time and its
        // probability as confidence. Otherwise each utterance becomes one NewLine term with its
        // text and start time. Speaker numbers become strings, and a null speaker stays null.
        if (data.word_timestamps)
        {
            terms = data.utterances.SelectMany(u => u.words.Select(w => new Term()
            {
                Character = Term.TermCharacter.Space,
                Speaker = u.speaker != null ? u.speaker.ToString() : null,
                Timestamp = (decimal)w.start,
                Confidence = (decimal)w.probability,
                Value = w.word,
            })).ToArray();
        }
        else
        {
            terms = data.utterances.Select(u => new Term()
            {
                Character = Term.TermCharacter.NewLine,
                Speaker = u.speaker != null ? u.speaker.ToString() : null,
                Timestamp = (decimal)u.start,
                Value = u.text,
            }).ToArray();
        }
        return terms;
    }
}
