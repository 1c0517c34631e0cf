/*
 * Shows one button per product, with its first image above its name. A click passes that product
 * to the presenter, which moves on to the software check.
 */
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views.Interfaces;
using System.Windows.Forms;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// Token model choice: each product with its name and picture.
    /// </summary>
    public class TokenListView : StepView, ITokenListView
    {
        public TokenListView(MainPresenter main) : base("Token modelinizi seçiniz")
        {
            // Presenter is set before LoadProducts, which reads it.
            Presenter = new TokenListPresenter(this, new ProductListModel(), main);
            LoadProducts();
        }

        public TokenListPresenter Presenter
        {
            get;
            private set;
        }

        public Product Product
        {
            get;
            set;
        }

        public string Title
        {
            get
            {
                return Heading.Text;
            }
            set
            {
                Heading.Text = value;
            }
        }

        public void LoadProducts()
        {
            foreach (Product product in Presenter.GetAllProducts())
            {
                // Each click handler keeps its own product reference.
                Product chosen = product;
                // Using Images[0] means each product needs at least one image.
                Button button = new Button { Text = product.Name, Image = product.Images[0], TextImageRelation = TextImageRelation.ImageAboveText, AutoSize = true };
                button.Click += (sender, e) => Presenter.SelectProduct(chosen);
                Body.Controls.Add(button);
            }
        }
    }
}
