/*
 * Immutable record pairing a spell's internal name with English text and resolution.
 */
namespace DaldaFen.Engine;

internal record SpellInfo(string InternalName, string EnglishName, string EnglishDescription, string NameResolution);
