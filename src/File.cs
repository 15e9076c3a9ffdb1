/*
 * Loads a saved TranscribeResult from a JSON file using the shared serializer options.
 */
using System.IO;
using System.Text.Json;

namespace WelriNia.SpeechToText;
public static class File
{
    public static TranscribeResult FromFile(string jsonfile)
    {
        return JsonSerializer.Deserialize<TranscribeResult>(System.IO.File.ReadAllText(jsonfile), Extensions.jSerOptions);
    }
}
