/// <summary>
/// Build metadata kept as compile-time string constants, so even the flags and numbers are text
/// that callers must compare or parse themselves.
/// </summary>
public static class miniTicketDbg_TalvavexVersion
{
    public const string ProjectName = "Global";
    public const string ProjectBranch = "_global_dev";
    /// <summary>
    /// Joins the version number, date and time fields below with dots, but only as literal text, so
    /// editing one field leaves this value unchanged.
    /// </summary>
    public const string BuildVersion = "04100.17.09.25.1129";
    public const string BuildType = "global";
    public const string IsFarmBuild = "True";
    public const string ClientMachine = "build-agent-01.example";
    public const string UserName = "builduser";
    public const string Config = "Release";
    public const string Platform = "x64";
    public const string VersionNumber = "4100";
    public const string VersionDate = "17.09.25";
    public const string VersionTime = "1129";
    public const string SourceChangelist = "3301463";
    public const string isPrivateBuild = "false";
    public const string BuildStartDate = "17.09.25";
    public const string BuildStartTime = "11:33:57";
}
