// Stand-in for NaughtyAttributes (inspector attributes): shows a field only when its conditions hold.
using UnityEngine;

namespace NaughtyAttributes
{
    public class ShowIfAttribute : PropertyAttribute
    {
        public ShowIfAttribute(string condition)
        {
            Conditions = new[] { condition };
        }

        public ShowIfAttribute(ConditionOperator conditionOperator, params string[] conditions)
        {
            ConditionOperator = conditionOperator;
            Conditions = conditions;
        }

        public ConditionOperator ConditionOperator { get; }

        public string[] Conditions { get; }
    }
}
