/*
 * Sets up the check for a required runtime: the constructor fixes its name, version-matching
 * pattern and download link, and Message and Detail pick their text from IsValid, which the
 * inherited Verify sets.
 */
namespace RalsaNex.Tester.Entities
{
    public class JavaSoftware : SistemYazilimTestSoftware
    {
        public JavaSoftware()
        {
            Name = "Java";
            // Needs the name, a whitespace-wrapped number, the word Update and at least one more
            // character; group 1 captures the number with its spaces, group 2 the rest.
            RegexPattern = @"Java(\s\d+\s)Update(.+)";
            this.URL.Text = "Java Yazılımını İndirmek için Tıklayın.";
            this.URL.Address = "https://www.java.com/tr/download/";
        }

        public override string Message
        {
            get
            {
                string message = "";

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
                    detail = "https://java.com adresini ziyaret ederek güncel yazılımı bilgisayarınıza kurabilirsiniz.";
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
