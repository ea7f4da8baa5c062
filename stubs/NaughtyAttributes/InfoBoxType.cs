// Stand-in for NaughtyAttributes (inspector attributes): the look of an InfoBox.
namespace NaughtyAttributes
{
    public enum InfoBoxType
    {
        Normal,
        Warning,
        Error
    }
}
