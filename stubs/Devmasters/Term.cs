/*
 * Stand-in for the Term of the Devmasters.SpeechToText package: the members that ToTerms sets.
 */
namespace Devmasters.SpeechToText;

public class Term
{
    public enum TermCharacter { Space, NewLine }

    public TermCharacter Character { get; set; }
    public string Speaker { get; set; }
    public decimal Timestamp { get; set; }
    public decimal Confidence { get; set; }
    public string Value { get; set; }
}
