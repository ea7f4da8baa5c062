/// <summary>
/// A class that contains a string that can be set so it can be
/// grouped into dictionaries
/// </summary>
public interface IGroupable
{
    /// <summary>
    /// The group string is used as a dictionary key, so changing it after insertion leaves the
    /// entry under the old key.
    /// </summary>
    string Group
    {
        get;
        set;
    }
}
