/*
 * Keeps a bindable copy of the connector's order list and offers admin actions on it. The
 * constructor seeds the list from ServerConnector.Instance.Order and subscribes to the connector's
 * sync, add, edit and remove events. After that, the list changes only through those handlers, or
 * is emptied when the login drops below Admin. The commands toggle an order's paid flag, ask the
 * server to clear all orders, and export paid orders to HTML. They also run an article edit
 * dialog: EditArticleCommand opens it, and then CommitCommand or CancelCommand closes it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Common;
using Common.HtmlGen;
using Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;

// ReSharper disable ExplicitCallerInfoArgument

namespace SWManager.ViewModels.Admin
{
    public class AdminOrderViewModel : ViewModelBase
    {
        private ObservableCollection<Order> _Order;

        public AdminOrderViewModel()
        {
            // Seeding runs before subscribing, so the view has a collection at once; because the
            // sync handler turns null into an empty list, Order is never null after construction.
            OnOrderSync(this, new SyncEventArgs<Order> {Items = ServerConnector.Instance.Order});

            ServerConnector.Instance.OnOrderSync += OnOrderSync;

            ServerConnector.Instance.OnOrderAdded += OnOrderAdded;
            ServerConnector.Instance.OnOrderEdited += OnOrderEdited;
            ServerConnector.Instance.OnOrderRemoved += OnOrderRemoved;

            // A logout (null user) or any level ordered below Admin empties the list, so order
            // data does not stay visible to a non-admin.
            ServerConnector.Instance.LoginChanged += (o, args) =>
            {
                if (args.ConnectedUser == null || args.ConnectedUser.UserLevel < UserLevel.Admin)
                {
                    Order = new ObservableCollection<Order>();
                }
            };
        }

        private void OnOrderRemoved(object sender, RemoveEventArgs<Order> removeEventArgs)
        {
            // Matches by Id rather than by reference, because the event carries its own item
            // instance; only the first match is removed, and an unknown Id is ignored.
            var item = Order.FirstOrDefault(x => x.Id == removeEventArgs.Item.Id);
            if (item != null)
            {
                Order.Remove(item);
            }
        }

        public ObservableCollection<Order> Order
        {
            get { return _Order; }
            set
            {
                // Replacing the whole collection raises the change notification so bindings pick
                // up the new instance; the event handlers instead mutate the current instance in
                // place.
                _Order = value;
                OnPropertyChanged("Order");
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; MarkAsPayed reads it both to enable
        /// itself and as its target.
        /// </summary>
        public Order SelectedOrder { get; set; }

        private void OnOrderEdited(object sender, EditEventArgs<Order> editEventArgs)
        {
            if (editEventArgs.OldItem != null && editEventArgs.NewItem != null)
            {
                var oldItem = Order.FirstOrDefault(x => x.Id.Equals(editEventArgs.OldItem.Id));
                if (oldItem != null)
                {
                    // Remove then insert at the same index keeps the row's position; for example,
                    // an old item at index 2 of 5 is replaced by the new one at index 2. Events
                    // with a null item or an unknown Id change nothing.
                    var index = Order.IndexOf(oldItem);
                    Order.Remove(oldItem);
                    Order.Insert(index, editEventArgs.NewItem);
                }
            }
        }

        private void OnOrderAdded(object sender, AddEventArgs<Order> addEventArgs)
        {
            if (addEventArgs.Item != null)
            {
                // Appended at the end with no duplicate check.
                Order.Add(addEventArgs.Item);
            }
        }

        private void OnOrderSync(object o, SyncEventArgs<Order> syncEventArgs)
        {
            if (syncEventArgs.Items == null)
            {
                Order = new ObservableCollection<Order>();
                return;
            }
            // Copies the event's items into a fresh collection, so later changes to the source
            // sequence do not reach the view.
            Order = new ObservableCollection<Order>(syncEventArgs.Items);
        }

        #region EditOrder

        private bool _ShowEditDialog;
        private Article _EditArticle;
        private ICommand _EditArticleCommand;
        private ICommand _CancelCommand;
        private ICommand _CommitCommand;
        private ICommand _DeleteArticleCommand;
        private ICommand _MarkAsPayed;
        private ICommand _ClearOrders;
        private ICommand _ExportOrderCommand;

        public bool ShowEditDialog
        {
            get { return _ShowEditDialog; }
            set
            {
                _ShowEditDialog = value;
                OnPropertyChanged("ShowEditDialog");
            }
        }

        public Article EditArticle
        {
            get
            {
                return _EditArticle;
            }
            set
            {
                _EditArticle = value;
                OnPropertyChanged("EditArticle");
            }
        }


        /// <summary>
        /// Created lazily on first access and then cached, so the binding always sees the same
        /// command instance.
        /// </summary>
        public ICommand EditArticleCommand => _EditArticleCommand ??
                                              (_EditArticleCommand =
                                                  new RelayCommand<object>(ExecuteEditArticleCommand));

        private void ExecuteEditArticleCommand(object o)
        {
            // Anything that is not an Article, including null, opens the dialog for a new article.
            // Otherwise the dialog is bound to the listed instance itself, not a copy, so its
            // edits show in the list before commit or cancel.
            var article = o as Article;
            if (article == null)
            {
                EditArticle = new Article();
            }
            else
            {
                EditArticle = article;
            }
            ShowEditDialog = true;
        }

        public ICommand CancelCommand =>
            _CancelCommand ?? (_CancelCommand = new RelayCommand<object>(ExecuteCancelCommand));

        private void ExecuteCancelCommand(object obj)
        {
            // Clearing EditArticle on cancel leaves nothing for a later commit to send.
            EditArticle = null;
            ShowEditDialog = false;
        }

        public ICommand CommitCommand =>
            _CommitCommand ?? (_CommitCommand = new RelayCommand<object>(ExecuteCommitCommand));

        /// <summary>
        /// Id 0 marks an unsaved article and is sent as a create; any other Id is sent as an edit.
        /// The dialog closes only after the server call completes.
        /// </summary>
        private async void ExecuteCommitCommand(object obj)
        {
            if (EditArticle.Id == 0)
            {
                await ServerConnector.Instance.AdminCreateArticle(EditArticle);
            }
            else
            {
                await ServerConnector.Instance.AdminEditArticle(EditArticle);
            }
            ShowEditDialog = false;
        }
        #endregion


        public ICommand DeleteArticleCommand =>
            _DeleteArticleCommand ?? (_DeleteArticleCommand = new RelayCommand<Article>(ExecuteDeleteArticleCommand, CanExecuteDeleteArticleCommand));

        private bool CanExecuteDeleteArticleCommand(Article article)
        {
            return true;
        }

        private void ExecuteDeleteArticleCommand(Article article)
        {
            MessageBox.Show("Nicht implementiert");
        }

        public ICommand MarkAsPayed =>
            _MarkAsPayed ?? (_MarkAsPayed = new RelayCommand<object>(ExecuteMarkAsPayedCommand, CanExecuteMarkAsPayedCommand));

        /// <summary>
        /// Enabled only while an order is selected.
        /// </summary>
        private bool CanExecuteMarkAsPayedCommand(object o)
        {
            return SelectedOrder != null;
        }

        private async void ExecuteMarkAsPayedCommand(object o)
        {
            var order = SelectedOrder;
            // Repeats the CanExecute condition in case the selection was cleared before the
            // command ran.
            if (order == null)
                throw new System.ArgumentOutOfRangeException(nameof(order));

            // Toggles rather than sets, so one command both marks and unmarks. The local object is
            // flipped before the server call, so the view shows the new state even while the call
            // is still running.
            order.IsPayed = !order.IsPayed;
            await ServerConnector.Instance.AdminEditOrder(order);
        }

        public ICommand ClearOrders =>
            _ClearOrders ?? (_ClearOrders = new RelayCommand<object>(ExecuteClearOrdersCommand, CanExecuteClearOrdersCommand));

        private bool CanExecuteClearOrdersCommand(object o)
        {
            // Enabled only while at least one order is listed.
            return Order.Any();
        }

        private async void ExecuteClearOrdersCommand(object o)
        {
            // No is the default button, so only an explicit Yes sends the clear. The list is not
            // touched here; it changes only through the connector's events.
            if (MessageBox.Show("Wirklich alle Bestellungen löschen?", "Alle löschen", MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                await ServerConnector.Instance.AdminClearOrder();
            }
        }

        public ICommand ExportOrderCommand =>
            _ExportOrderCommand ?? (_ExportOrderCommand = new RelayCommand<object>(ExecuteExportOrderCommand));

        private void ExecuteExportOrderCommand(object obj)
        {
            ExportToHtml();
        }

        private void ExportToHtml()
        {
            var saveFileDialog = new SaveFileDialog
            {
                AddExtension = true,
                Filter = "Html file (*.html)|*.html",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                ValidateNames = true
            };
            // ShowDialog returns bool?, so both Cancel and a null result skip the export.
            if (saveFileDialog.ShowDialog() == true)
            {
                // The chosen name is only a base: picking "report.html" in a folder writes
                // "report.Articles.html" and "report.Orders.html" there, and no file named
                // "report.html" is written.
                var directory = Path.GetDirectoryName(saveFileDialog.FileName);
                var filename = Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
                // Only paid orders are exported. Articles are flattened across all orders, so an
                // article that appears in two paid orders is listed twice.
                var articlesHtml = HtmlGenerator.Generate(Order.Where(x => x.IsPayed).SelectMany(x => x.Articles));
                var ordersHtml = HtmlGenerator.Generate(Order.Where(x => x.IsPayed));
                // File.WriteAllText overwrites existing files with the same names without asking.
                File.WriteAllText(Path.Combine(directory, $"{filename}.Articles.html"), articlesHtml);
                File.WriteAllText(Path.Combine(directory, $"{filename}.Orders.html"), ordersHtml);
            }
        }
    }
}
