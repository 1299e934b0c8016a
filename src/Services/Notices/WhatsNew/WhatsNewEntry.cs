namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// One thing Kaption can do that this account has not been asked about: the
/// release it shipped in, what switching it on needs, and what it says.
/// </summary>
/// <remarks>
/// What a person sees is one of the two renderings, chosen by the person's
/// language - see <see cref="Text"/>.
/// </remarks>
/// <param name="Id">Stable, lowercase, ASCII, hyphen-separated - the config records it.</param>
/// <param name="Since">The release it shipped in - <see cref="WhatsNewCatalog.Level"/> is the highest one in the catalogue.</param>
/// <param name="Order">Where it sits within its release.</param>
/// <param name="Kind">What the reader does with it.</param>
/// <param name="Feature">The <c>WhatsNewFeatures</c> the ask switches on; an INFO may have none.</param>
/// <param name="Requires">What the entry is gated on besides its feature - null is nothing.</param>
/// <param name="Games">Where it applies - empty is everywhere.</param>
/// <param name="Icon">The symbol to draw - null is the default one.</param>
/// <param name="Action">What the window's button does - null is no button at all.</param>
/// <param name="English">The text in English.</param>
/// <param name="Polish">The text in Polish.</param>
public sealed record WhatsNewEntry(
    string Id,
    Version Since,
    int Order,
    WhatsNewKind Kind,
    string? Feature,
    string? Requires,
    IReadOnlyList<string> Games,
    string? Icon,
    string? Action,
    WhatsNewText? English,
    WhatsNewText? Polish)
{
    /// <summary>
    /// The Polish text when asked for, the English one otherwise.
    /// </summary>
    public WhatsNewText? Text(bool polish) => polish ? Polish : English;
}
