/*
 * Stands in for the speech-to-text service that Client calls: a minimal API answering its four
 * requests, transcribing with Debian's sox and pocketsphinx (the English model, no diarization).
 * YouTube can't be reached, so a video's audio is read from the folder set by --videos DIR.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelriNia.SpeechToText;

// Each POST route gets the audio into a file (the upload or a download is written to a temporary
// file, and a video's audio is read from the folder) and passes it to transcribe. transcribe
// converts it with sox, answers 400 if sox fails, and copies the request options onto the result.
// It then turns pocketsphinx's lines into utterances, keeping words only when word_timestamps is
// set, and deletes its temporary WAV.
var app = WebApplication.Create(args);
var videos = app.Configuration["videos"] ?? ".";
var inv = CultureInfo.InvariantCulture;

app.MapGet("/healthz", () => new HealtzResponse { status = "ok" });

app.MapPost("/api/v1/audio", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var options = new AudioRequestOptions();
    foreach (var p in typeof(AudioRequestOptions).GetProperties())
        if (form.TryGetValue(p.Name, out var v))
            p.SetValue(options, p.PropertyType == typeof(string[]) ? JsonSerializer.Deserialize<string[]>(v.ToString())
                : Convert.ChangeType(v.ToString(), Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, inv));
    var audio = Path.GetTempFileName();
    try
    {
        using (var stream = System.IO.File.Create(audio))
            await form.Files["file"].CopyToAsync(stream);
        return transcribe(audio, options);
    }
    finally { System.IO.File.Delete(audio); }
});

app.MapPost("/api/v1/audio-url", async (string url, AudioRequestOptions options) =>
{
    var audio = Path.GetTempFileName();
    try
    {
        using var http = new HttpClient();
        await System.IO.File.WriteAllBytesAsync(audio, await http.GetByteArrayAsync(url));
        return transcribe(audio, options);
    }
    catch (HttpRequestException e) { return Results.BadRequest(e.Message); }
    finally { System.IO.File.Delete(audio); }
});

app.MapPost("/api/v1/youtube", (string url, AudioRequestOptions options) =>
{
    var audio = Path.Combine(videos, System.Web.HttpUtility.ParseQueryString(new Uri(url).Query)["v"] + ".wav");
    return System.IO.File.Exists(audio) ? transcribe(audio, options) : Results.BadRequest("video not found");
});

app.Run();

// sox makes 16 kHz mono 16-bit WAV, pocketsphinx prints each utterance's text and then one line
// a word, "WORD START END PROBABILITY", from <s> to </s>.
IResult transcribe(string audio, AudioRequestOptions options)
{
    var watch = Stopwatch.StartNew();
    var wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
    try
    {
        if (run("sox", audio, "-r", "16000", "-c", "1", "-b", "16", wav) == null)
            return Results.BadRequest("audio can't be read");
        var result = new TranscribeResult();
        foreach (var p in typeof(AudioRequestOptions).GetProperties())
            p.SetValue(result, p.GetValue(options));
        var utterances = new List<TranscribeResult.Utterance>();
        var words = new List<TranscribeResult.Utterance.Word>();
        TranscribeResult.Utterance u = null;
        var text = "";
        foreach (var line in run("pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-logfn", "/dev/null").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var f = line.Split(' ');
            if (f[0] == "<s>")
            {
                utterances.Add(u = new TranscribeResult.Utterance { text = text, start = float.Parse(f[1], inv) });
                words.Clear();
            }
            else if (u == null)
                text = line;
            else if (f[0] == "</s>")
            {
                u.end = float.Parse(f[2], inv);
                u.words = options.word_timestamps ? words.ToArray() : null;
                (u, text) = (null, "");
            }
            else if (f[0] != "<sil>" && !f[0].StartsWith('['))
                words.Add(new TranscribeResult.Utterance.Word { word = Regex.Replace(f[0], @"\(\d+\)$", ""), start = float.Parse(f[1], inv), end = float.Parse(f[2], inv), probability = float.Parse(f[3], inv) });
        }
        result.utterances = utterances.ToArray();
        result.audio_duration = float.Parse(run("soxi", "-D", wav), inv);
        result.process_times = new TranscribeResult.Process_Times { total = (float)watch.Elapsed.TotalSeconds };
        return Results.Ok(result);
    }
    finally { System.IO.File.Delete(wav); }
}

// Runs a program and gives what it printed, or null when it failed.
static string run(string program, params string[] arguments)
{
    using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return process.ExitCode == 0 ? output : null;
}
