/*
 * Keeps a bindable copy of the connector's article list and lets an admin create, edit and delete
 * articles. The constructor seeds from ServerConnector.Instance.Articles and then follows the
 * connector's sync, add, edit and remove events. The list is emptied when the login drops below
 * Admin. Edits go through a detached copy in EditArticle, so the list changes only when the server
 * reports the result.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Common;
using Common.Models;
using GalaSoft.MvvmLight.CommandWpf;

// ReSharper disable ExplicitCallerInfoArgument

namespace SWManager.ViewModels.Admin
{
    public class ArticleViewModel : ViewModelBase
    {
        private ObservableCollection<Article> _Article;


        public ArticleViewModel()
        {
            // Seeding before subscribing guarantees Article is never null, because a null source
            // becomes an empty list.
            OnArticleSync(this, new SyncEventArgs<Article> {Items = ServerConnector.Instance.Articles});

            ServerConnector.Instance.OnArticleSync += OnArticleSync;

            ServerConnector.Instance.OnArticleAdded += OnArticleAdded;
            ServerConnector.Instance.OnArticleEdited += OnArticleEdited;
            ServerConnector.Instance.OnArticleRemoved += OnArticleRemoved;

            // A logout, or any level ordered below Admin, empties the list.
            ServerConnector.Instance.LoginChanged += (o, args) =>
            {
                if (args.ConnectedUser == null || args.ConnectedUser.UserLevel < UserLevel.Admin)
                {
                    Article = new ObservableCollection<Article>();
                }
            };
        }

        public ObservableCollection<Article> Article
        {
            get { return _Article; }
            set
            {
                _Article = value;
                OnPropertyChanged("Article");
            }
        }

        private void OnArticleRemoved(object sender, RemoveEventArgs<Article> removeEventArgs)
        {
            if (removeEventArgs.Item != null)
            {
                // Matches by Id, since the event's item need not be the listed instance.
                var item = Article.FirstOrDefault(x => x.Id.Equals(removeEventArgs.Item.Id));
                if (item != null)
                {
                    Article.Remove(item);
                }
            }
        }

        private void OnArticleEdited(object sender, EditEventArgs<Article> editEventArgs)
        {
            if (editEventArgs.OldItem != null && editEventArgs.NewItem != null)
            {
                var oldItem = Article.FirstOrDefault(x => x.Id.Equals(editEventArgs.OldItem.Id));
                if (oldItem != null)
                {
                    // Remove then insert at the same index keeps the article's row position in the
                    // list.
                    var index = Article.IndexOf(oldItem);
                    Article.Remove(oldItem);
                    Article.Insert(index, editEventArgs.NewItem);
                }
            }
        }

        private void OnArticleAdded(object sender, AddEventArgs<Article> addEventArgs)
        {
            if (addEventArgs.Item != null)
            {
                // Appended with no duplicate check; the duplicate guard exists only in the commit
                // path.
                Article.Add(addEventArgs.Item);
            }
        }

        private void OnArticleSync(object o, SyncEventArgs<Article> syncEventArgs)
        {
            if (syncEventArgs.Items == null)
            {
                Article = new ObservableCollection<Article>();
                return;
            }
            Article = new ObservableCollection<Article>(syncEventArgs.Items);
        }

        #region EditArticle

        private bool _ShowEditDialog;
        private Article _EditArticle;
        private ICommand _EditArticleCommand;
        private ICommand _CancelCommand;
        private ICommand _CommitCommand;
        private ICommand _DeleteArticleCommand;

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


        public ICommand EditArticleCommand => _EditArticleCommand ??
                                              (_EditArticleCommand =
                                                  new RelayCommand<object>(ExecuteEditArticleCommand));

        private void ExecuteEditArticleCommand(object o)
        {
            var article = o as Article;
            if (article == null)
            {
                EditArticle = new Article();
            }
            else
            {
                // Editing works on a new Article that copies only Id, ArticleNo and Name, so the
                // listed item stays unchanged until the server's edit event replaces it. Any other
                // property keeps its default in the copy.
                EditArticle = new Article { Id = article.Id, ArticleNo = article.ArticleNo, Name = article.Name };
            }
            ShowEditDialog = true;
        }

        public ICommand CancelCommand =>
            _CancelCommand ?? (_CancelCommand = new RelayCommand<object>(ExecuteCancelCommand));

        private void ExecuteCancelCommand(object obj)
        {
            EditArticle = null;
            ShowEditDialog = false;
        }

        public ICommand CommitCommand =>
            _CommitCommand ?? (_CommitCommand = new RelayCommand<object>(ExecuteCommitCommand));

        private async void ExecuteCommitCommand(object obj)
        {
            // The dialog is hidden first and reopened only when the duplicate check fails, so the
            // user can change the number without retyping everything.
            ShowEditDialog = false;
            if (EditArticle.Id == 0)
            {
                // Only new articles (Id 0) are checked, and only against the local list. For
                // example, if "A-1" already exists, creating another "A-1" is refused.
                if (Article.Any(a => a.ArticleNo.Equals(EditArticle.ArticleNo)))
                {
                    MessageBox.Show("Artikelnummer existiert bereits.");
                    ShowEditDialog = true;
                    return;
                }
                await ServerConnector.Instance.AdminCreateArticle(EditArticle);
            }
            else
            {
                await ServerConnector.Instance.AdminEditArticle(EditArticle);
            }
        }
      

        #endregion
        public ICommand DeleteArticleCommand =>
            _DeleteArticleCommand ?? (_DeleteArticleCommand = new RelayCommand<Article>(ExecuteDeleteArticleCommand, CanExecuteDeleteArticleCommand));

        private bool CanExecuteDeleteArticleCommand(Article article)
        {
            return true;
        }

        private async void ExecuteDeleteArticleCommand(Article article)
        {
            // The server reports success as a bool. The list is not changed here; a successful
            // delete shows up only through the remove event.
            var success = await ServerConnector.Instance.AdminDeleteArticle(article);
            if (!success)
            {
                MessageBox.Show($"Der Artikel {article.Name} konnte nicht gelöscht werden.");
            }
        }
    }
}
