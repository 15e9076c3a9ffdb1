/*
 * Tests of the library's jobs: Client against a small HttpListener on 127.0.0.1 standing for the
 * service, ToTerms and File.FromFile on a reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Devmasters.SpeechToText;
using Xunit;

namespace WelriNia.SpeechToText;

/// <summary>
/// Each Client test starts its own Listener on a free loopback port, calls Client, and then checks
/// two things: the raw URL and body that the Listener recorded, and the result that Client parsed
/// from the fixed reply. The ToTerms and FromFile tests use the same reply constant but need no
/// network. Listeners sit in using blocks, so Dispose closes each one before the test ends.
/// </summary>
public class ClientTests
{
    /// <summary>
    /// Used by both the service and the ToTerms test, this reply has speaker 1 and two words: hello
    /// at 0.5 with probability 0.75, and world at 1 with probability 0.5.
    /// </summary>
    const string reply = """{"word_timestamps":true,"utterances":[{"text":"hello world","start":0.5,"speaker":1,"words":[{"word":"hello","start":0.5,"probability":0.75},{"word":"world","start":1,"probability":0.5}]}]}""";

    /// <summary>
    /// This builds the expected tail of one multipart part. For example, field("source_lang", "en")
    /// gives "name=source_lang\r\n\r\nen\r\n", which matches only if the part's header ends with
    /// that bare name, followed by a blank line, the value and CRLF.
    /// </summary>
    static string field(string name, string value) => $"name={name}\r\n\r\n{value}\r\n";

    [Fact]
    public async Task HealthIsTrueOnlyForStatusOk()
    {
        using (var service = new Listener(200, """{"status":"ok"}"""))
            Assert.True(await service.Client().HealthAsync());
        using (var service = new Listener(200, """{"status":"starting"}"""))
            Assert.False(await service.Client().HealthAsync());
        // Nothing listens on a port that FreePort has just released, so the connection fails and
        // HealthAsync is expected to give false instead of throwing.
        Assert.False(await new Client(new Uri($"http://127.0.0.1:{Listener.FreePort()}/")).HealthAsync());
    }

    [Fact]
    public async Task AudioFilePostsFileAndOptionsAndReadsReply()
    {
        // Under de-DE, 2.4 prints as "2,4", so the compression_ratio_threshold check below passes
        // only if Client writes numbers culture-invariantly.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        using var service = new Listener(200, reply);
        var audio = Path.GetTempFileName();
        System.IO.File.WriteAllText(audio, "RIFF audio");
        var options = AudioRequestOptions.GetDefault("en");
        // The vocab check below expects this array to be sent as one field holding its JSON text.
        options.vocab = ["hello", "world"];

        var result = await service.Client().AudioFileAsync(audio, options);

        var (url, body) = Assert.Single(service.Requests);
        Assert.Equal("/api/v1/audio", url);
        Assert.Contains("name=file", body);
        Assert.Contains("RIFF audio", body);
        Assert.Contains(field("compression_ratio_threshold", "2.4"), body);
        Assert.Contains(field("source_lang", "en"), body);
        Assert.Contains(field("vocab", """["hello","world"]"""), body);
        // No offset_start field is expected at all for these options, only the fields they set.
        Assert.DoesNotContain("offset_start", body);
        Assert.Equal("hello world", result.utterances[0].text);
    }

    [Fact]
    public async Task AudioFileAfterLastTryReturnsNullBelow500AndThrowsFrom500()
    {
        var audio = Path.GetTempFileName();
        using (var service = new Listener(400, "bad audio"))
        {
            // With two tries allowed, a 400 reply is expected to be sent again and then give null;
            // the count of 2 shows that both tries reached the listener.
            Assert.Null(await service.Client(2).AudioFileAsync(audio, new AudioRequestOptions()));
            Assert.Equal(2, service.Requests.Count);
        }
        using (var service = new Listener(500, "down"))
            await Assert.ThrowsAsync<HttpRequestException>(() => service.Client().AudioFileAsync(audio, new AudioRequestOptions()));
    }

    [Fact]
    public async Task AudioFromUrlPostsOptionsAsJsonWithTheLinkEncoded()
    {
        using var service = new Listener(200, reply);
        var result = await service.Client().AudioFromUrlAsync(new Uri("https://media.example/a.wav?x=1&y=2"), AudioRequestOptions.GetDefault("en"));

        var (url, body) = Assert.Single(service.Requests);
        // The whole link is expected to be percent-encoded into one url parameter, so its own ?
        // and & don't become the service's query, and the options go as a JSON body.
        Assert.Equal("/api/v1/audio-url?url=https%3A%2F%2Fmedia.example%2Fa.wav%3Fx%3D1%26y%3D2", url);
        Assert.Equal("en", JsonDocument.Parse(body).RootElement.GetProperty("source_lang").GetString());
        Assert.Equal("hello world", result.utterances[0].text);
    }

    [Fact]
    public async Task AudioFromUrlHandsYoutubeLinksToTheYoutubeCall()
    {
        using var service = new Listener(200, reply);
        Assert.NotNull(await service.Client().AudioFromUrlAsync(new Uri("https://www.youtube.com/watch?v=abc"), AudioRequestOptions.GetDefault("en")));
        // A youtube.com watch link is expected to go to the youtube path instead of audio-url,
        // with the link encoded the same way.
        Assert.Equal("/api/v1/youtube?url=https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3Dabc", Assert.Single(service.Requests).Url);
    }

    [Fact]
    public void ToTermsGivesWordsOrUtterancesOrNothing()
    {
        var result = JsonSerializer.Deserialize<TranscribeResult>(reply);
        var words = result.ToTerms().ToArray();
        Assert.Equal(["hello", "world"], words.Select(t => t.Value));
        // For the second word, Timestamp is its start, Confidence is its probability, and Speaker
        // is the utterance's speaker as text.
        Assert.Equal((Term.TermCharacter.Space, "1", 1m, 0.5m), (words[1].Character, words[1].Speaker, words[1].Timestamp, words[1].Confidence));

        // With word timestamps off, one NewLine term per utterance is expected, carrying its text
        // and start, while a null speaker stays null.
        result.word_timestamps = false;
        result.utterances[0].speaker = null;
        var line = Assert.Single(result.ToTerms());
        Assert.Equal((Term.TermCharacter.NewLine, null, 0.5m, "hello world"), (line.Character, line.Speaker, line.Timestamp, line.Value));

        result.utterances = [];
        Assert.Empty(result.ToTerms());
        // This call on null compiles and runs only because ToTerms is an extension method; it is
        // expected to give no terms.
        Assert.Empty(((TranscribeResult)null).ToTerms());
    }

    [Fact]
    public void FromFileReadsSavedReplyWhateverTheCase()
    {
        var saved = Path.GetTempFileName();
        // Changing the case of the key names checks that FromFile matches property names
        // regardless of case.
        System.IO.File.WriteAllText(saved, reply.Replace("word_timestamps", "Word_Timestamps").Replace("\"text\"", "\"TEXT\""));
        var result = File.FromFile(saved);
        Assert.True(result.word_timestamps);
        Assert.Equal("hello world", result.utterances[0].text);
    }
}

/// <summary>
/// Stands for the service: answers every request with one status and body, and keeps each
/// request's path with its query, and its body.
/// </summary>
sealed class Listener : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public Uri Uri { get; } = new Uri($"http://127.0.0.1:{FreePort()}/");
    public List<(string Url, string Body)> Requests { get; } = new();

    public Listener(int status, string reply)
    {
        listener.Prefixes.Add(Uri.ToString());
        listener.Start();
        // The loop has no exit of its own: it stops only when Dispose closes the listener and the
        // waiting GetContextAsync fails.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // The request is recorded before the reply is written, so a test that awaits its
                // call already sees the entry in Requests.
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Add((context.Request.RawUrl, await reader.ReadToEndAsync()));
                // The status has to be set before the body, because the first write sends the
                // headers.
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// One try by default, so a failing reply produces exactly one request.
    /// </summary>
    public Client Client(int maxTries = 1) => new Client(Uri, TimeSpan.FromSeconds(10), maxTries);

    public static int FreePort()
    {
        // Port 0 makes the system pick an unused port, which is read and then released for the
        // caller to bind.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}
