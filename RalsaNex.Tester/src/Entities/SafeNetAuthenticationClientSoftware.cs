/*
 * Checks for a token client software with a fallback: Verify first searches with the current
 * pattern and, if nothing was found, switches RegexPattern to a second name pattern and searches
 * again. Message and Detail then report found or missing from IsValid, so Verify must run before
 * they are read.
 */
using RalsaNex.Tester.Models.Interfaces;

namespace RalsaNex.Tester.Entities
{
    public class SafeNetAuthenticationClientSoftware : SistemYazilimTestSoftware
    {
        public SafeNetAuthenticationClientSoftware()
        {
            Name = "SafeNet Authentication Client";
            RegexPattern = @"SafeNet Authentication Client(.+)";
            this.URL.Text = "SafeNet Authentication Client Yazılımını İndirmek için Tıklayınız.";
            this.URL.Address = "http://www.sertifika-destek.example/YardimMasasi.aspx";
        }

        public override string Message
        {
            get
            {
                string message = "";

                if (IsValid == false)
                {
                    message = Name + " yazılımı bilgisayarınızda bulunamadı.";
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
                    detail = "Yazılım bilgisayarınızda bulunamadı aşağıda bulunan bağlantıdan yazılımı indirebilirsiniz.";
                }
                else
                {
                    detail = "Tokenınız çalışabilmesi için kullanılan yazılımdır.";
                }

                return detail;
            }
        }

        public override void Verify(IRegistryModel registryModel)
        {
            base.Verify(registryModel);

            if (IsValid == false)
            {
                // The replacement is kept, so any later Verify on this object starts with the
                // fallback pattern instead of the original one.
                RegexPattern = "eToken PKI Client(.*)";

                // Reached only when the first pass left IsValid false.
                base.Verify(registryModel);
            }
        }
    }
}
