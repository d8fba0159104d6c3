/*
 * Sets the assembly version attributes, lifts access checks for Assembly-CSharp so the mod can use
 * its non-public members, and holds constant name, description, version, author and site strings.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
[assembly: AssemblyVersion("0.0.7.0")]
[assembly: AssemblyFileVersion("0.0.7.0")]
[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]
internal class ManifestInfo
{
    internal const string TSName = "TimeAttackCore";
    internal const string TSDescription = "This mod is used for GTFO Time Attack Server Connection.";
    internal const string TSVersion = "0.0.7";
    internal const string TSAuthor = "Lanrenex";
    internal const string TSWebsite = "https://github.com/Lanrenex/TimeAttackCore";
}
