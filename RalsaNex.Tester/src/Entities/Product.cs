/*
 * Describes a selectable token product: its name, images, the driver library name it uses, and the
 * system software it requires for checking.
 */
using System.Drawing;

namespace RalsaNex.Tester.Entities
{
    public class Product
    {
        public string Name
        {
            get;
            set;
        }

        public Image[] Images
        {
            get;
            set;
        }

        public string DriverLibraryName
        {
            get;
            set;
        }

        public SistemYazilimTestSoftware Software
        {
            get;
            set;
        }
    }
}
