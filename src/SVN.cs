/// <summary>
/// Working-copy revision lookup for the version number button in CommonUI. No source control is
/// queried here, so it reports unsupported and no revision.
/// </summary>
public static class SVN
{
    public struct Info
    {
        public int lastChangedRevision;
    }

    public static readonly bool supported = false;

    public static Info GetInfo()
    {
        return default(Info);
    }
}
