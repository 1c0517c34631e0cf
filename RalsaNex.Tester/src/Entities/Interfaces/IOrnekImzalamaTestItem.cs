/*
 * Contract for one sample-signing result row: a title and a pass/fail State flag.
 */
namespace RalsaNex.Tester.Entities.Interfaces
{
    public interface IOrnekImzalamaTestItem
    {
        string Title
        {
            get;
            set;
        }

        bool State
        {
            get;
            set;
        }
    }
}
