/*
 * Plain sample-signing result row with an auto-property title and a State flag that starts false.
 */
using RalsaNex.Tester.Entities.Interfaces;

namespace RalsaNex.Tester.Entities
{
    public class OrnekImzalamaTestItem : IOrnekImzalamaTestItem
    {
        public string Title
        {
            get;
            set;
        }

        public bool State
        {
            get;
            set;
        }
    }
}
