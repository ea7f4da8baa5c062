// Stand-in for NaughtyAttributes (inspector attributes): how ShowIf joins several conditions.
namespace NaughtyAttributes
{
    public enum ConditionOperator
    {
        And,
        Or
    }
}
