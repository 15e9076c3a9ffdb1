/*
 * Holds the status of the health-check reply; HealthAsync treats only "ok" as ready.
 */
namespace WelriNia.SpeechToText;

public class HealtzResponse
{
    public string status { get; set; }
}
