/*
 * Fixed names for an asset bundle and the asset keys expected inside it, gathered in one place.
 */
namespace GojoBracken;

internal static class GojoAssetContract
{
    internal const string BundleName = "gojobracken";
    internal const string Model = "gojo";
    internal const string Aura = "aura";
    internal const string Voice = "domain_expansion";
    internal const string Music = "aggro_music";
    internal const string BoostedVoice = "uniform_voice_boost";
    internal const string Credits = "asset_credits";
}
