/*
 * Keeps the article catalogue and the user's cart in step with the server connector and sends the
 * cart back as the user's order whenever it changes. The constructor first loads the connector's
 * current articles and user order through the same handlers the sync events use, then subscribes
 * to article, order and login events. Server events replace Order and Cart wholesale, while adds
 * and removes on the current Cart collection, such as the two commands make, trigger PlaceOrder
 * and the returned order replaces Order. Logout and removal of the current order reset both to
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Windows.Input;
using Common;
using GalaSoft.MvvmLight.CommandWpf;
using Common.Models;
using ClientSettings;
using System.Windows;

namespace SWManager.ViewModels
{
    public class OrderViewModel : ViewModelBase
    {

        public OrderViewModel()
        {
            Articles = new ObservableCollection<Article>();
            Cart = new ObservableCollection<Article>();
            OnArticleSync(this, new SyncEventArgs<Article>() { Items = ServerConnector.Instance.Articles });
            // The single user order is wrapped in an array so the sync handler can be reused; a
            // null order yields a fresh empty Order and cart.
            OnSyncUserOrder(this, new SyncEventArgs<Order> { Items = new Order[] { ServerConnector.Instance.UserOrder } });
            //Subscribe
            ServerConnector.Instance.OnArticleSync += OnArticleSync;
            ServerConnector.Instance.OnArticleAdded += OnArticleAdded;
            ServerConnector.Instance.OnArticleEdited += OnArticleEdited;
            ServerConnector.Instance.OnArticleRemoved += OnArticleRemoved;
            ServerConnector.Instance.OnSyncUserOrder += OnSyncUserOrder;
            ServerConnector.Instance.OnEditUserOrder += OnEditUserOrder;
            ServerConnector.Instance.OnRemoveUserOrder += OnRemoveUserOrder;
            ServerConnector.Instance.LoginChanged += OnLoginChanged;
        }

        /// <summary>
        /// A null connected user means logout; a non-null user leaves order and cart unchanged.
        /// </summary>
        private void OnLoginChanged(object sender, LoginChangedEventArgs e)
        {
            if (e.ConnectedUser == null)
            {
                Order = new Order();
                Cart = new ObservableCollection<Article>();
            }
        }

        /// <summary>
        /// Raises no change notification; it is replaced after each server reply and by the order
        /// events, and is null after an edit event without a new order.
        /// </summary>
        public Order Order { get; set; }

        private ObservableCollection<Article> _Articles;

        public ObservableCollection<Article> Articles
        {
            get { return _Articles; }
            set
            {
                _Articles = value;
                OnPropertyChanged("Articles");
            }
        }

        private ObservableCollection<Article> _Cart;

        public ObservableCollection<Article> Cart
        {
            get { return _Cart; }
            set
            {
                // The handler moves from the old collection to the new one, so replacing Cart
                // never calls PlaceOrder; only changes inside the current collection do.
                if (Cart != null)
                    _Cart.CollectionChanged -= CartOnCollectionChanged;
                _Cart = value;
                if (Cart != null)
                    _Cart.CollectionChanged += CartOnCollectionChanged;
                OnPropertyChanged("Cart");
            }
        }

        /// <summary>
        /// Any add or remove resends the whole cart as the order; a failure is shown in a message.
        /// </summary>
        private async void CartOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // The whole cart is copied each time, e.g. adding C to a cart of A, B sends [A, B, C].
            Order.Articles = Cart.ToList();

            try
            {
                // The server's returned order replaces the local one, so later cart changes build
                // on it.
                Order = await ServerConnector.Instance.PlaceOrder(Order);
            }
            catch (Exception)
            {
                // The failure message box is dispatched to the UI thread at ApplicationIdle
                // priority.
                Helper.Helper.RunOnUiThread(this, () => MessageBox.Show("Die Bestellung konnte nicht gesendet werden."),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void OnEditUserOrder(object sender, EditEventArgs<Order> editOrderEventArgs)
        {
            // A null NewItem leaves Order null with an empty cart; CanExecuteAddToCartCommand
            // later replaces the null order.
            Order = editOrderEventArgs.NewItem;
            if (Order != null)
                Cart = new ObservableCollection<Article>(Order.Articles);
            else
                Cart = new ObservableCollection<Article>();
        }

        private void OnRemoveUserOrder(object sender, RemoveEventArgs<Order> e)
        {
            // An edit without a new order has already emptied the cart and left Order null.
            if (Order != null && Order.Id == e.Item.Id)
            {
                Order = new Order();
                Cart = new ObservableCollection<Article>();
            }
        }

        private void OnSyncUserOrder(object sender, SyncEventArgs<Order> syncOrderEventArgs)
        {
            // Only the first order of the sync is used; an empty sync yields a new empty order.
            Order = syncOrderEventArgs.Items.FirstOrDefault();
            if (Order != null)
            {
                Cart = new ObservableCollection<Article>(Order.Articles);
            }
            else
            {
                Order = new Order();
                Cart = new ObservableCollection<Article>();
            }
        }

        private void OnArticleRemoved(object sender, RemoveEventArgs<Article> removeEventArgs)
        {
            if (removeEventArgs.Item != null)
            {
                // Matched by Id, not by reference, so the server's copy finds the local instance.
                Article removedItem = Articles.FirstOrDefault(x => x.Id.Equals(removeEventArgs.Item.Id));
                if (removedItem != null)
                    Articles.Remove(removedItem);
            }
        }

        private void OnArticleEdited(object sender, EditEventArgs<Article> editEventArgs)
        {
            if (editEventArgs.OldItem != null && editEventArgs.NewItem != null)
            {
                // Position is kept: in [A, B, C] an edit of B removes it at index 1 and inserts
                // the new B there, giving [A, B', C].
                Article editedItem = Articles.FirstOrDefault(x => x.Id.Equals(editEventArgs.OldItem.Id));
                if (editedItem != null)
                {
                    int index = Articles.IndexOf(editedItem);
                    Articles.Remove(editedItem);
                    Articles.Insert(index, editEventArgs.NewItem);
                }
            }
        }

        private void OnArticleAdded(object sender, AddEventArgs<Article> addEventArgs)
        {
            if (addEventArgs.Item != null)
                Articles.Add(addEventArgs.Item);
        }

        private void OnArticleSync(object sender, SyncEventArgs<Article> e)
        {
            // A null list leaves an empty catalogue rather than null for the add and edit handlers
            // to work on.
            Articles = e.Items != null ? new ObservableCollection<Article>(e.Items) : new ObservableCollection<Article>();
        }

        //Commands
        private ICommand _AddToCartCommand;

        public ICommand AddToCartCommand
            => _AddToCartCommand ?? (_AddToCartCommand = new RelayCommand<object>(ExecuteAddToCartCommand, CanExecuteAddToCartCommand));

        /// <summary>
        /// Besides answering, this replaces a null Order with an empty one; adding stays allowed
        /// until the order is paid.
        /// </summary>
        private bool CanExecuteAddToCartCommand(object o)
        {
            if (Order == null)
                Order = new Order();

            return !Order.IsPayed;
        }

        private void ExecuteAddToCartCommand(object o)
        {
            var article = o as Article;
            if (article != null)
            {
                // The add fires CartOnCollectionChanged, which sends the order; the same article
                // may be added several times.
                Cart.Add(article);
            }
        }
        private ICommand _RemoveFromCartCommand;

        public ICommand RemoveFromCartCommand
            => _RemoveFromCartCommand ?? (_RemoveFromCartCommand = new RelayCommand<object>(ExecuteRemoveFromCartCommand, CanExecuteRemoveFromCartCommand));


        private bool CanExecuteRemoveFromCartCommand(object o)
        {
            // Unlike the add check, a null Order disables removal instead of creating one.
            return Order != null && !Order.IsPayed;
        }

        private void ExecuteRemoveFromCartCommand(object o)
        {
            var article = o as Article;
            if (article != null)
            {
                // Removes only the first equal entry, so one duplicate goes per call, and the
                // change resends the order.
                Cart.Remove(article);
            }
        }
    }
}
