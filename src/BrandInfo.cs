/*
 * Brand constants: the launcher builds executable names from Name, titles error dialogs with
 * DisplayName and finds its default source folder under DataFolder.
 */
internal static class BrandInfo
{
    public const string Name = "Renvalin";
    public const string DisplayName = "Renvalin 8.6";
    public const string SiteDomain = "renvalinot.example";
    public const string MutexPrefix = "Valhalla";
    public const string DataFolder = @"Valhalla OT\Classico860";
}
