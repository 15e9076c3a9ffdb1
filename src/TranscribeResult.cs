/*
 * Models the service reply: utterances with optional per-word timings, the audio length and
 * processing times. It inherits the request options, so settings present in the reply, such as
 * word_timestamps, fill the same properties. ToTerms reads that flag here to choose word or
 * utterance output.
 */
using System.Text.Json;

namespace WelriNia.SpeechToText;
public class TranscribeResult : AudioRequestOptions
{
    public Utterance[] utterances { get; set; }
    public float audio_duration { get; set; }
    public Process_Times process_times { get; set; }

    public class Process_Times
    {
        public float? total { get; set; }
        public float? transcription { get; set; }
        public float? diarization { get; set; }
        public float? post_processing { get; set; }
    }

    public class Utterance
    {
        public string text { get; set; }
        public float start { get; set; }
        public float end { get; set; }
        public int? speaker { get; set; }
        public Word[] words { get; set; }
        public class Word
        {
            public string word { get; set; }
            public float start { get; set; }
            public float end { get; set; }
            public float probability { get; set; }
        }
    }
}
