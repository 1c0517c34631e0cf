/*
 * Model contract exposing the collection of token products to choose from.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;

namespace RalsaNex.Tester.Models.Interfaces
{
    public interface IProductListModel
    {
        ICollection<Product> Products
        {
            get;
            set;
        }
    }
}
