namespace WelneZo;
/// <summary>Options for the bring-your-own-key cloud provider (Gukoleap).</summary>
/// <param name="DisfluencyRemoval">Ask the service to remove spoken filler and repetitions.</param>
public sealed record GukoOptions(string Endpoint, string Key, string Model, string Vocabulary = "", bool DisfluencyRemoval = false, bool RemoveCjkSpaces = true)
{
    /// <summary>
    /// A blank or legacy endpoint falls back to the default, and other endpoints are trimmed.
    /// </summary>
    public static GukoOptions From(Settings s) => new(
        string.IsNullOrWhiteSpace(s.GukoEndpoint) || s.GukoEndpoint.Trim() == GukoDefaults.LegacyPlaceholderEndpoint
            ? GukoDefaults.Endpoint : s.GukoEndpoint.Trim(),
        s.GukoKey, s.GukoModel, s.GukoVocabulary, s.GukoDisfluencyRemoval, s.GukoRemoveCjkSpaces);

    /// <summary>
    /// Leaves Key out so logging the options never prints the secret.
    /// </summary>
    public override string ToString() => $"GukoOptions {{ Endpoint = {Endpoint}, Model = {Model} }}";
}
