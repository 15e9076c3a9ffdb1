using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelriNia.SpeechToText;

using HttpClient = Devmasters.Net.HttpClient.Simple;

public class Client
{
    public Uri BaseUri { get; }
    public TimeSpan Timeout { get; }

    /// <summary>
    /// Total attempts per submission, counting the first one; both constructors overwrite this
    /// initial 1.
    /// </summary>
    public int MaxTries { get; } = 1;

    static Devmasters.Log.Logger logger = Devmasters.Log.Logger.CreateLogger(typeof(Client).FullName);

    /// <summary>
    /// Turns each readable public instance property of AudioRequestOptions into a name/text pair
    /// and skips nulls, so an unset offset_start, offset_end or vocab sends no form field. Numbers
    /// are formatted with the invariant culture, so 2.4f becomes "2.4" on any machine locale, and
    /// vocab goes as a JSON array text, as in the JSON body of link requests.
    /// </summary>
    static Dictionary<string, string> getPublicPropertiesAndValues(AudioRequestOptions obj)
    {
        var dic = new Dictionary<string, string>();
        var type = typeof(AudioRequestOptions);
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!p.CanRead) continue;
            var v = p.GetValue(obj);
            if (v == null) continue;

            if (v is IFormattable vv)
                dic.Add(p.Name, vv.ToString(null, AudioRequestOptions.invariantCulture));
            else if (v is string[] words)
                dic.Add(p.Name, JsonSerializer.Serialize(words));
            else
                dic.Add(p.Name, v.ToString());
        }
        return dic;
    }

    /// <summary>
    /// Defaults to a 240-minute timeout and 3 attempts.
    /// </summary>
    public Client(Uri baseUri) : this(baseUri, TimeSpan.FromMinutes(60 * 4), 3)
    {
    }

    public Client(Uri baseUri, TimeSpan timeout, int maxTries)
    {
        BaseUri = baseUri;
        Timeout = timeout;
        MaxTries = maxTries;
    }

    /// <summary>
    /// Returns true only when the reply parses and its status equals "ok"; timeouts, connection
    /// errors and unreadable replies all count as not ready.
    /// </summary>
    public async Task<bool> HealthAsync()
    {
        try
        {
            var ret = await HttpClient.GetAsync<HealtzResponse>($"{BaseUri}healthz", timeout: Timeout);
            return ret?.status == "ok";
        }
        catch (Exception)
        {
            return false; //not ready
        }
    }

    public async Task<TranscribeResult> AudioFileAsync(string filename, AudioRequestOptions options)
    {
        int tries = 0;
        while (true)
        {
            // The form is rebuilt on every attempt, which reads the file from disk again each
            // time.
            var formData = new MultipartFormDataContent();

            // Read entire file into memory
            var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(filename));

            // Add file as additional form content
            formData.Add(fileContent, "file", filename);

            foreach (var kvp in getPublicPropertiesAndValues(options))
                formData.Add(new StringContent(kvp.Value), name: kvp.Key);

            try
            {
                // The count rises before the call, so the back-off below grows with each failure:
                // with MaxTries 3 the waits are 1 s and then 2 s, and the third failure is final.
                tries++;
                return await HttpClient.PostAsync<TranscribeResult>($"{BaseUri}api/v1/audio", formData, timeout: Timeout);
            }
            catch (HttpRequestException e)
            {
                if (tries < MaxTries)
                {
                    Thread.Sleep(1000 * tries);
                    continue;
                }
                //return last error
                int code = (int?)e.StatusCode ?? 500;
                // After the last attempt, a 5xx status, or a connection error that has none, is
                // rethrown, while lower codes such as 400 return null to the caller.
                if (code >= 500)
                    throw;
                return null; //no transcription results, perhaps a validation error?
            }
            catch (Exception e)
            {
                if (tries < MaxTries)
                {
                    Thread.Sleep(1000 * tries);
                    continue;
                }
                //return last error
                throw;
            }
        }
    }

    public async Task<TranscribeResult> AudioFromUrlAsync(Uri audio, AudioRequestOptions options)
    {
        int tries = 0;
        if (audio?.Host?.Contains("youtube.com") ?? false)
            return await this.AudioFromYoutubeAsync(audio, options);
        while (true)
        {

            var json = JsonContent.Create(options);

            try
            {
                tries++;
                // The link is URL-encoded into the query string, and the options travel as the
                // JSON body.
                return await HttpClient.PostAsync<TranscribeResult>($"{BaseUri}api/v1/audio-url?url={WebUtility.UrlEncode(audio.AbsoluteUri)}", json, timeout: Timeout);
            }
            catch (HttpRequestException e)
            {
                if (tries < MaxTries)
                {
                    Thread.Sleep(1000 * tries);
                    continue;
                }
                //return last error
                int code = (int?)e.StatusCode ?? 500;
                if (code >= 500)
                    throw;
                return null; //no transcription results, perhaps a validation error?
            }
            catch (Exception e)
            {
                if (tries < MaxTries)
                {
                    Thread.Sleep(1000 * tries);
                    continue;
                }
                //return last error
                throw;
            }
        }
    }

    public async Task<TranscribeResult> AudioFromYoutubeAsync(Uri audio, AudioRequestOptions options)
    {
        int tries = 0;
        while (true)
        {

            var json = JsonContent.Create(options);

            try
            {
                tries++;
                // Uses the same retry and error policy as the other submission methods, against
                // the youtube endpoint.
                return await HttpClient.PostAsync<TranscribeResult>($"{BaseUri}api/v1/youtube?url={WebUtility.UrlEncode(audio.AbsoluteUri)}", json, timeout: Timeout);
            }
            catch (HttpRequestException e)
            {
                if (tries < MaxTries)
                {
                    Thread.Sleep(1000 * tries);
                    continue;
                }
                //return last error
                int code = (int?)e.StatusCode ?? 500;
                if (code >= 500)
                    throw;
                return null; //no transcription results, perhaps a validation error?
            }
            catch (Exception e)
            {
                if (tries < MaxTries)
                {
                    Thread.Sleep(1000 * tries);
                    continue;
                }
                //return last error
                throw;
            }
        }
    }
}
