/*
 * Describes one required token driver for the system-software test: the constructor fixes its
 * name, lookup pattern and download link, and Message and Detail switch on IsValid, which the
 * inherited Verify sets.
 */
namespace RalsaNex.Tester.Entities
{
    public class GenuineSoftware : SistemYazilimTestSoftware
    {
        public GenuineSoftware()
        {
            Name = "Genuine";
            // A bare literal word with no groups or anchors; what counts as a match depends on
            // FindSoftware.
            RegexPattern = @"Genuine";
            this.URL.Text = "Genuine Yazılımı İndirmek için Tıklayınız.";
            this.URL.Address = "http://www.sertifika-destek.example/YardimMasasi.aspx";
        }

        public override string Message
        {
            get
            {
                string message = "";

                // Before Verify runs, IsValid is false and this reports the driver missing.
                if (IsValid == false)
                {
                    message = Name + " yazılım sisteminizde bulunamadı.";
                }
                else
                {
                    message = Name + " token driverı yüklü.";
                }

                return message;
            }
        }

        public override string Detail
        {
            get
            {
                string detail = "";

                if (IsValid == false)
                {
                    detail = "Token driver'ı bilgisayarınızda yüklü değil. İndirmek için aşağıda bulunana bağlantıdan bilgisayarınıza indirebilirsiniz.";
                }
                else
                {
                    detail = "Tokenınız çalışabilmesi için kullanılan yazılımdır.";
                }

                return detail;
            }
        }
    }
}
