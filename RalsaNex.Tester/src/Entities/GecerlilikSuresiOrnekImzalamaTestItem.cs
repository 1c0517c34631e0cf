/*
 * Extends the sample-signing test item with user-facing Turkish texts for a certificate validity
 * check, choosing the expired or still-valid wording from the inherited State flag.
 */
namespace RalsaNex.Tester.Entities
{
    public class GecerlilikSuresiOrnekImzalamaTestItem : OrnekImzalamaTestItem
    {
        public string MessageTitle
        {
            get
            {
                // State defaults to false, so an item whose State was never set reports an expired
                // certificate.
                if (State == false)
                {
                    return "Sertifikanızın Süresi Dolmuştur";
                }

                return "Geçerlilik Süresi Geçerli";
            }
        }

        public string Message
        {
            get
            {
                if (State == false)
                {
                    return "Sertifikanızı yenilemek için; www.sertifika-destek.example web sitemizden yenileme başvurunuzu gerçekleştirebilir ya da 0850 000 00 00 numaralı hattan bize ulaşabilirsiniz.";
                }

                return "Sertifikikanızın geçerlilik süresi devam etmektedir. Sertifikanızı kullanmaya devam edebilirsiniz.";
            }
        }
    }
}
