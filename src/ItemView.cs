/*
 * Tree node for the explorer that wraps a value, loads its children lazily, and ties into
 * application-wide selection and commands. A new non-leaf node holds one placeholder child.
 * Expanding the node, or changing its value while it is expanded, discards the children and asks
 * GetChildrenAsync for fresh ones, which subclasses supply. Selecting a node publishes it to the
 * SelectionManager and to the root container, and tints a FontAwesome icon. The context menu is
 * rebuilt each time it opens, from the commands the component catalog offers for the node and for
 * its value.
 */
using FontAwesome5;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WebAppTester;

namespace WebAppTester.UI
{
    public class ItemView : BaseView, IValueProvider, IItemContainer, ISelectableItem, IItemView
    {
        protected object _value;
        protected string _name;
        protected bool _isExpanded;
        protected bool _isSelected;
        private FrameworkElement _icon;
        private Brush _originalIconColor;

        public ItemView ():  this (null)
        {
        }

        /// <summary>
        /// isLeaf skips the placeholder child. The placeholder is itself created as a leaf, which
        /// stops ResetChildren from recursing without end.
        /// </summary>
        public ItemView(object value, bool isLeaf = false)
        {
            ChildItems = new ObservableCollection<ItemView>();
            _value = value;
            // The name starts as the value's ToString. Later value changes go through UpdateItem,
            // which uses Services.GetName instead.
            _name = value?.ToString();
            if (!isLeaf) ResetChildren();
            OpenCommand = new Command(Open) {DisplayName = "Open "};
            SelectCommand = new Command(() => IsSelected = true);
            ContextMenu = CreateContextMenu();
        }

        public virtual void Open()
        {
            // Only nodes implementing IViewProvider open anything, and only a full-screen view
            // that is a document view reaches the document manager.
            if (this is IViewProvider openable)
            {
                var view = openable.GetView(ViewScope.FullScreen);
                if (view is IDocumentView documentView)
                    Services.GetService<IDocumentManager>().OpenDocument(documentView);
            }
        }

        /// <summary>
        /// Sets the flag directly rather than through IsExpanded, so children load once, awaited,
        /// before the recursion into each of them.
        /// </summary>
        public async Task ExpandAllAsync()
        {
            _isExpanded = true;
            OnPropertyChanged(nameof(IsExpanded));
            await UpdateChildrenAsync();

            foreach (var child in ChildItems)
                await child.ExpandAllAsync();
        }

        /// <summary>
        /// Climbs parent links until it finds a root container. Returns null for a detached node or
        /// for a chain that ends in another container type.
        /// </summary>
        public IRootItemContainer GetRoot()
        {
            if (Parent is IRootItemContainer root)
                return root;
            else if (Parent is ItemView childItem)
                return childItem.GetRoot();
            else
                return null;
        }

        public IItemContainer Parent { get; internal set; }

        public object Value
        {
            get => _value;
            set
            {
                // Compares by reference, so an equal but distinct object still counts as a change.
                if (_value == value) return;
                _value = value;
                UpdateItem();
                if (_isExpanded)
                    UpdateChildrenAsync();
                OnPropertyChanged(nameof(Value));
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                if (_isExpanded)
                    UpdateChildrenAsync();
                OnPropertyChanged(nameof(IsExpanded));
            }
        }


        public Command OpenCommand { get; }
        public Command SelectCommand { get; }

        public FrameworkElement Icon
        {
            get => _icon;
            set
            {
                if (_icon == value) return;
                _icon = value;

                if (_icon is SvgAwesome svgIcon)
                    _originalIconColor = svgIcon.Foreground;

                OnPropertyChanged(nameof(Icon));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;

                if (_isSelected)
                {
                    // Selecting publishes this node globally; deselecting leaves the
                    // SelectionManager as it is.
                    Services.GetService<SelectionManager>().SelectedItem = this;
                    if (_icon is SvgAwesome svgIcon)
                        svgIcon.Foreground = Brushes.LightBlue;
                }
                else
                {
                    if (_icon is SvgAwesome svgIcon)
                        svgIcon.Foreground = _originalIconColor;
                }

                // The root records one selected item. A deselected node clears it only if it is
                // still the item recorded there.
                var root = GetRoot();
                if (root != null)
                {
                    if (_isSelected)
                        root.SelectedItem = this;
                    else if (root.SelectedItem == this)
                        root.SelectedItem = null;
                }

                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public ContextMenu ContextMenu { get; }

        protected ContextMenu CreateContextMenu()
        {
            var result = new ContextMenu();
            // Items are cleared and rebuilt on every opening so they match the current state. A
            // menu that ends up empty is closed again at once.
            result.Opened += (s, e) => 
            { 
                result.Items.Clear();
                UpdateContextMenu(result);
                if (result.Items.Count == 0)
                    result.IsOpen = false;
            };

            // Commands created for this opening are disposed on close, which lets target commands
            // unsubscribe from selection changes.
            result.Closed += (s, e) =>
            { 
                foreach (var item in result.Items.OfType<IDisposable>())
                    item.Dispose();
            };

            return result;
        }

        protected virtual void UpdateContextMenu(ContextMenu menu)
        {
            // Order: Open first, then the commands for the node, then those for its value.
            if (this is IViewProvider)
                menu.Items.Add(OpenCommand);

            var commands = Services.GetService<IComponentCatalog>().GetCommandFor(this);

            foreach (var command in commands)
                menu.Items.Add(command);

            if (_value != null)
            {
                commands = Services.GetService<IComponentCatalog>().GetCommandFor(_value);
                foreach (var command in commands)
                    menu.Items.Add(command);
            }
        }

        public ObservableCollection<ItemView> ChildItems { get;}

        public ItemView FindItemByName(string name, bool deep = true)
        {
            return FindItem(a => a.Name == name, deep);
        }

        public ItemView FindItemByValue(object value, bool deep = true)
        {
            return FindItem(a => a.Value == value, deep);
        }

        /// <summary>
        /// Checks ancestors only, starting at the parent, and returns the nearest one whose value
        /// is a TValue.
        /// </summary>
        public ItemView FindParentByValue<TValue>()
        {
            if (Parent is ItemView item)
            {
                if (item.Value is TValue) return item;
                return item.FindParentByValue<TValue>();
            }
            return null;
        }

        public ItemView FindItem(Func<ItemView, bool> selector, bool deep)
        {

            // Depth-first, parent before children; returns the first match or null.
            if (selector(this)) return this;

            if (deep)
            {
                foreach (var child in ChildItems)
                {
                    var found = child.FindItem(selector, true);
                    if (found != null) return found;
                }
            }

            return null;
        }

        protected void ResetChildren()
        {
            // Discarded children let go of the events they follow.
            foreach (var child in ChildItems.OfType<IDisposable>())
                child.Dispose();
            // The placeholder stands in for the children until loading finishes.
            ChildItems.Clear();
            ChildItems.Add(new ItemView("Loading...", true));
        }

        public virtual async Task<bool> EnsureExpandedAsync()
        {
            // Expands ancestors first, top down, so the node can be reached in the tree. Returns
            // false when this node had to be expanded now and true when it already was.
            if (Parent is ItemView parentView)
                await parentView.EnsureExpandedAsync();

            if (!_isExpanded)
            {
                _isExpanded = true;
                OnPropertyChanged(nameof(IsExpanded));
                await UpdateChildrenAsync(true);
                return false;
            }

            return true;
        }

        public virtual async Task UpdateChildrenAsync(bool expand = false)
        {
            ResetChildren();

            if (expand)
            {
                _isExpanded = true;
                OnPropertyChanged(nameof(IsExpanded));
            }

            // ConfigureAwait(true) resumes on the captured context, so when this is called from
            // the UI thread the collection is changed there.
            var children = await GetChildrenAsync().ConfigureAwait(true);

            // Removes the placeholder before the real children are added. A null result leaves the
            // node empty.
            ChildItems.Clear();

            if (children != null)
            {
                foreach (var child in children)
                    AddChild(child);
            }
        }

        public void AddChild(ItemView child)
        {
            // Parent must be set so that GetRoot and selection can reach the root container.
            child.Parent = this;
            ChildItems.Add(child);
        }
        
        public virtual void UpdateItem()
        {
            Name = Services.GetName(_value);
        }

        protected virtual IEnumerable<ItemView> GetChildren()
        {
            return Enumerable.Empty<ItemView>();
        }

        protected virtual Task<IEnumerable<ItemView>> GetChildrenAsync()
        {
            return Task.FromResult(GetChildren());
        }

        object IValueProvider.GetValue()
        {
            return _value;
        }
    }
}
