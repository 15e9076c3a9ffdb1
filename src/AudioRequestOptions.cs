/*
 * Holds request tuning settings with their defaults. Client sends them as multipart form fields
 * for file uploads and as a JSON body for links.
 */
using System.Globalization;

namespace WelriNia.SpeechToText;

public class AudioRequestOptions
{
    /// <summary>
    /// Used when formatting numbers for form fields, so decimals always use a period, for example
    /// 0.6 rather than 0,6.
    /// </summary>
    internal static CultureInfo invariantCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Sets only source_lang; every other setting keeps its initializer default.
    /// </summary>
    public static AudioRequestOptions GetDefault(string language)
        => new AudioRequestOptions()
        {
            source_lang = language
        };

    public float compression_ratio_threshold { get; set; } = 2.4f;
    public bool condition_on_previous_text { get; set; } = true;
    public bool diarization { get; set; } = true;
    public float log_prob_threshold { get; set; } = -1;
    public float no_speech_threshold { get; set; } = 0.6f;
    public int num_speakers { get; set; } = -1;

    public float? offset_end { get; set; }
    public float? offset_start { get; set; }

    public float repetition_penalty { get; set; } = 1.2f;
    public string source_lang { get; set; } = "";
    public bool multi_channel { get; set; }
    public string timestamps { get; set; } = "s";
    public string[] vocab { get; set; }
    public bool word_timestamps { get; set; }  // default: false
    public bool internal_vad { get; set; } = false;// default: false
}
