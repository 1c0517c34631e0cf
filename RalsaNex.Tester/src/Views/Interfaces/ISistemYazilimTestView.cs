/*
 * View contract for the required-software test, receiving the software checks write-only and
 * holding readable checked and passed flags.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;

namespace RalsaNex.Tester.Views.Interfaces
{
    public interface ISistemYazilimTestView : IBaseUserControl
    {
        ICollection<SistemYazilimTestSoftware> Softwares
        {
            set;
        }

        bool IsPassed
        {
            get;
            set;
        }

        bool IsChecked
        {
            get;
            set;
        }
    }
}
