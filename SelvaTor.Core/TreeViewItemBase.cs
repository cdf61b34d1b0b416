/*
 * Keeps a tree node's name, expanded and selected state with change notifications, plus a child
 * list and a parent link that callers set themselves.
 */
using System.Collections.ObjectModel;

namespace SelvaTor.Core
{
    /// <summary>
    /// An item of a tree view.
    /// </summary>
    public interface ITreeViewItem
    {
        string Name { get; set; }
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }
        ITreeViewItem Parent { get; set; }
    }

    /// <summary>
    /// A tree view item of type <typeparamref name="TSelf"/> with children of type
    /// <typeparamref name="TChild"/>.
    /// </summary>
    public abstract class TreeViewItemBase<TSelf, TChild> : ViewModelBase, ITreeViewItem
        where TSelf : TreeViewItemBase<TSelf, TChild>
    {
        private bool _isExpanded;
        private bool _isSelected;
        private string _name;

        /// <summary>
        /// Created once per item and never replaced, so views bound to it keep working; it raises
        /// its own collection-change events as children are added or removed.
        /// </summary>
        public ObservableCollection<TChild> Children { get; } = new ObservableCollection<TChild>();

        /// <summary>
        /// Not set when an item is added to Children, and changing it raises no notification.
        /// </summary>
        public ITreeViewItem Parent { get; set; }

        public virtual string Name
        {
            get { return _name; }
            set
            {
                // Notifies on every set, even with an unchanged name, unlike IsExpanded and
                // IsSelected.
                _name = value;
                NotifyPropertyChanged(() => Name);
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // The early return means no event fires unless the value really changes.
                if (_isExpanded == value) return;
                _isExpanded = value;
                NotifyPropertyChanged(() => IsExpanded);
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                NotifyPropertyChanged(() => IsSelected);
            }
        }
    }
}
