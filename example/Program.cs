/*
 * The library's one short example: tells whether the service is ready, then prints the terms of
 * each item, a local audio file, an http(s) link or a saved .json reply.
 * dotnet run --project example -- SERVICE_URL [--words] ITEM...
 */
using System;
using System.Linq;
using Devmasters.SpeechToText;
using WelriNia.SpeechToText;

var client = new Client(new Uri(args[0]));
Console.WriteLine(await client.HealthAsync() ? "The service is ready." : "The service is not ready.");
var options = AudioRequestOptions.GetDefault("en");
options.word_timestamps = args.Contains("--words");

foreach (var item in args.Skip(1).Where(a => a != "--words"))
{
    var result = item.EndsWith(".json") ? WelriNia.SpeechToText.File.FromFile(item)
        : item.StartsWith("http://") || item.StartsWith("https://") ? await client.AudioFromUrlAsync(new Uri(item), options)
        : await client.AudioFileAsync(item, options);
    Console.WriteLine(item);
    if (result == null)
        Console.WriteLine("  No result came back.");
    else
        foreach (var term in result.ToTerms())
            Console.WriteLine($"  {term.Timestamp} speaker {term.Speaker ?? "-"}: {term.Value}"
                + (term.Character == Term.TermCharacter.Space ? $" ({term.Confidence})" : ""));
}
