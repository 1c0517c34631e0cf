/*
 * Model contract holding the required-software checks and a parameterless Verify operation over
 * them.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;

namespace RalsaNex.Tester.Models.Interfaces
{
    public interface ISistemYazilimTestListModel
    {
        ICollection<SistemYazilimTestSoftware> Softwares
        {
            get;
            set;
        }

        void Verify();
    }
}
