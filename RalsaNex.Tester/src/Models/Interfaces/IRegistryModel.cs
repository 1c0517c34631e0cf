/*
 * Contract for a software list with a loading step and a lookup of one entry by regex pattern.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;

namespace RalsaNex.Tester.Models.Interfaces
{
    public interface IRegistryModel
    {
        ICollection<Software> Softwares
        {
            get;
            set;
        }

        void LoadSoftwares();

        Software FindSoftware(string regexPattern);
    }
}
