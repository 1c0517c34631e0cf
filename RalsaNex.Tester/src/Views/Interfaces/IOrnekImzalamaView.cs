using System.Collections.Generic;
using RalsaNex.Tester.Entities.Interfaces;
using RalsaNex.Tester.Presenters.Interfaces;

namespace RalsaNex.Tester.Views.Interfaces
{
    /// <summary>
    /// Receives the sample signing results for display.
    /// </summary>
    public interface IOrnekImzalamaView : IBaseUserControl
    {
        List<IOrnekImzalamaTestItem> Results
        {
            set;
        }

        /// <summary>
        /// The PIN the user typed, for the login that the sample signing starts with.
        /// </summary>
        string Pin
        {
            get;
        }
    }
}
