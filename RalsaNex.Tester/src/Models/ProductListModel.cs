/*
 * Supplies the fixed list of token models. Each entry pairs a display name and a picture with the
 * PKCS#11 driver library that detection loads and the software object that is checked before
 * detection.
 */
using System.Collections.Generic;
using System.Drawing;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models.Interfaces;

namespace RalsaNex.Tester.Models
{
    /// <summary>
    /// The token models on offer. Their pictures are blank placeholders.
    /// </summary>
    public class ProductListModel : IProductListModel
    {
        /// <summary>
        /// Each entry needs at least one image, because the product buttons show Images[0].
        /// </summary>
        public ICollection<Product> Products
        {
            get;
            set;
        } = new List<Product>
        {
            new Product { Name = "SafeNet eToken", Images = new Image[] { new Bitmap(96, 64) }, DriverLibraryName = "eTPKCS11.dll", Software = new SafeNetAuthenticationClientSoftware() },
            new Product { Name = "Genuine Token", Images = new Image[] { new Bitmap(96, 64) }, DriverLibraryName = "gclib.dll", Software = new GenuineSoftware() }
        };
    }
}
