/*
 * Holds a software entry's name, publisher and version, as listed by the registry model and copied
 * by checks.
 */
namespace RalsaNex.Tester.Entities
{
    public class Software
    {
        public string Name
        {
            get;
            set;
        }

        public string Publisher
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }
    }
}
