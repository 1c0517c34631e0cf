/*
 * Pairs a link's display text with its target address.
 */
namespace RalsaNex.Tester.Entities
{
    public class URL
    {
        public string Text
        {
            get;
            set;
        }
        public string Address
        {
            get;
            set;
        }
    }
}
