/*
 * Holds the list of software to check for one product and runs the check. The registry is read
 * again first, and then each item verifies itself against it.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models.Interfaces;

namespace RalsaNex.Tester.Models
{
    /// <summary>
    /// The software the chosen product needs, and Java, checked against the installed software.
    /// </summary>
    public class SistemYazilimTestListModel : ISistemYazilimTestListModel
    {
        private readonly IRegistryModel registryModel;

        public SistemYazilimTestListModel(Product product, IRegistryModel registryModel)
        {
            this.registryModel = registryModel;
            // The order is fixed: the product's own software comes first, then Java.
            Softwares = new List<SistemYazilimTestSoftware> { product.Software, new JavaSoftware() };
        }

        public ICollection<SistemYazilimTestSoftware> Softwares
        {
            get;
            set;
        }

        public void Verify()
        {
            // Reloading on every Verify lets a second check see software installed since the first
            // one.
            registryModel.LoadSoftwares();
            foreach (SistemYazilimTestSoftware software in Softwares)
            {
                software.Verify(registryModel);
            }
        }
    }
}
