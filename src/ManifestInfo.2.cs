/// <summary>
/// Package metadata. TSVersion supplies Plugin.VERSION.
/// </summary>
internal class ManifestInfo
{
    internal const string TSName = "TimeAttackCore";
    internal const string TSDescription = "This mod is used for GTFO Time Attack.";
    internal const string TSVersion = "0.0.4";
    internal const string TSAuthor = "Lanrenex";
    internal const string TSWebsite = "https://github.com/Lanrenex/TimeAttackCore";
}
