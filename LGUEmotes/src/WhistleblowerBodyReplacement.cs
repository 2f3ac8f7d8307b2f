namespace LGUEmotes;

/// <summary>
/// Body replacement for the Whistleblower suit; its model comes from <see cref="Suits"/>.
/// </summary>
public sealed class WhistleblowerBodyReplacement : SuitBodyReplacement
{
}
