using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CommandExpert.Common.Interfaces;
using Agilent.CommandExpert.Common.Services;

namespace Agilent.CommandExpert.Common.Models
{
	/// <summary>
	/// Base part of tree structure for device data model
	/// </summary>
	public class TreeItemModel : INotifyPropertyChangedEx
	{
		// INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		public static event PropertyChangedEventHandler PropertyChangedGlobal;

		// INotifyPropertyChangedEx
		public event PropertyChangedExEventHandler PropertyChangedEx;
		public static event PropertyChangedExEventHandler PropertyChangedExGlobal;

		// Child list change notification
		public event CollectionChangeEventHandler ChildItemsChanged;
		public static event CollectionChangeEventHandler ChildItemsChangedGlobal;

		// Static global PreSave event
		public static event EventHandler PreSaveGlobal;

		public static void FirePreSaveGlobal(object sender, EventArgs e)
		{
			if (PreSaveGlobal != null) PreSaveGlobal(sender, e);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parent">The model that is the parent of this model.</param>
		public TreeItemModel(TreeItemModel parent)
		{
			this.Parent = parent;
			// A new item starts with events off; XmlItemModel.ParseData switches them on once
			// parsing finishes, so building a tree from XML raises no notifications.
			this.EventsEnabled = false;
		}

		/// <summary>
		/// Static constructor. Events are enabled globally by default.
		/// </summary>
		static TreeItemModel()
		{
			EventsEnabledGlobal = true;
		}

		/// <summary>
		/// The list of all items immediately under this item in the 
		/// tree. Not recursive.
		/// </summary>
		[Browsable(false)]
		public virtual List<TreeItemModel> ChildItems
		{
			get { return _children; }
		}

		/// <summary>
		/// The list of factories that can be use to generate children.
		/// </summary>
		[Browsable(false)]
		public virtual IList<Factory> Factories
		{
			get { return new List<Factory>(); }
		}

		/// <summary>
		/// The parent of this item. Null if this is the root item.
		/// </summary>
		[Browsable(false)]
		public TreeItemModel Parent { get; private set; }

		/// <summary>
		/// The root item of this tree.
		/// </summary>
		[Browsable(false)]
		public TreeItemModel Root
		{
			get
			{
				TreeItemModel node = this;
				while (node.Parent != null) node = node.Parent;
				return node;
			}
		}

		/// <summary>
		/// The items immediately under this item in the tree.
		/// </summary>
		private List<TreeItemModel> _children = new List<TreeItemModel>();

		/// <summary>
		/// Set to false to stop events from executing
		/// </summary>
		protected bool EventsEnabled { get; set; }

		/// <summary>
		/// Set to false to stop events from executing across every instance
		/// of every TreeItemModel, incuding this one.
		/// </summary>
		public static bool EventsEnabledGlobal { get; set; }

		/// <summary>
		/// Add a child item to the end of this branch
		/// </summary>
		/// <param name="child">The child item</param>
		public void AddChild(TreeItemModel child)
		{
			if (child == null)
				return;
			// Old values are read before the list changes so that FireEvents can compare them with
			// the values reported after the change.
			Dictionary<string, object> oldValues = OnGetPropertyValues(child);
			_children.Add(child);
			FireChildAdded(child);
			Dictionary<string, object> newValues = OnAddChild(child);
			// When events are off, both dictionaries are null and FireEvents returns before
			// touching them.
			FireEvents(oldValues, newValues);
		}

		/// <summary>
		/// Clear out the children.
		/// </summary>
		public void ClearChildItems()
		{
			if (_children.Count == 0)
				return;
			// The list is swapped rather than cleared so the old children can still be handed to
			// OnClearChildItems, which removes their XML nodes.
			Dictionary<string, object> oldValues = OnGetPropertyValues(null);
			List<TreeItemModel> oldChildren = _children;
			_children = new List<TreeItemModel>();
			FireChildrenRefresh();
			Dictionary<string, object> newValues = OnClearChildItems(oldChildren);
			FireEvents(oldValues, newValues);
		}

		/// <summary>
		/// Delete a child item.
		/// </summary>
		/// <param name="child">The child item</param>
		public void DeleteChild(TreeItemModel child)
		{
			if (child == null)
				return;
			Dictionary<string, object> oldValues = OnGetPropertyValues(child);
			_children.Remove(child);
			FireChildRemoved(child);
			Dictionary<string, object> newValues = OnDeleteChild(child);
			FireEvents(oldValues, newValues);
		}

		/// <summary>
		/// Insert a child item after an existing item.
		/// </summary>
		/// <param name="child">The child item</param>
		/// <param name="after">The item that shall come before
		/// the insertion item. If child should come first,
		/// put null.</param>
		public void InsertChildAfter(TreeItemModel child, TreeItemModel after)
		{
			// No null check here, so a null child is inserted into the list as it stands.
			Dictionary<string, object> oldValues = OnGetPropertyValues(child);
			int index = -1;
            if (after != null)
            {
                // If after is not a child, IndexOf gives -1 and the child goes first, the same as
                // passing null.
                index = _children.IndexOf(after);
            }
			// Example: with children A, B, C and after = B, index is 1 and the child is inserted
			// at 2, between B and C.
			_children.Insert(index + 1, child);
			FireChildAdded(child);
			Dictionary<string, object> newValues = OnInsertChildAfter(child, after);
			FireEvents(oldValues, newValues);
		}

		/// <summary>
		/// Move a child item after an another child in this branch.
		/// The two items must be in the current child branch already.
		/// </summary>
		/// <param name="child">The child item</param>
		/// <param name="after">The item that shall come before
		/// the insertion item. If child should come first,
		/// put null.</param>
		public void MoveChildAfter(TreeItemModel child, TreeItemModel after)
		{
			Dictionary<string, object> oldValues = OnGetPropertyValues(child);
			// Removing first means the index of after is taken from the list without the child, so
			// moving an item after its own predecessor leaves it in place.
			_children.Remove(child);
			int index = -1;
            if (after != null)
            {
                index = _children.IndexOf(after);
            }
			_children.Insert(index + 1, child);
			// A move raises Refresh rather than a Remove and Add pair, so listeners rebuild their
			// view of this branch.
			FireChildrenRefresh();
			Dictionary<string, object> newValues = OnMoveChildAfter(child, after);
			FireEvents(oldValues, newValues);
		}

		/// <summary>
		/// Place modification notification code in every property
		/// set that has the attribute Undoable set to true.
		/// Will execute notifications if EventsEnabled is true.
		/// </summary>
		/// <param name="propertyName">The name of the property changed</param>
		/// <param name="oldValue">The old value of the property</param>
		/// <param name="newValue">The new value of the property</param>
		public virtual void NotifyPropertyChanged(String propertyName, object oldValue, object newValue)
		{
			// Both the instance switch and the global switch must be on for any handler to run.
			if (!EventsEnabled) return;		
			if (!EventsEnabledGlobal) return;
			PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
			PropertyChangedExEventArgs exArgs = new PropertyChangedExEventArgs(propertyName, oldValue, newValue);
			// Fire this instance's event(s)
			if (PropertyChanged != null)
                foreach (PropertyChangedEventHandler singleCast in PropertyChanged.GetInvocationList())
				{
					try
					{
						singleCast(this, e);
					}
					catch (Exception ex)
					{
						// Catch here to allow other handlers to continue executing
						ServiceNotification.NotifyError(this, ex.Message);
					}
				}

			// Fire this class's static event
			if (PropertyChangedGlobal != null)
                foreach (PropertyChangedEventHandler singleCast in PropertyChangedGlobal.GetInvocationList())
				{
					try
					{
						singleCast(this, e);
					}
					catch (Exception ex)
					{
						// Catch here to allow other handlers to continue executing
						ServiceNotification.NotifyError(this, ex.Message);
					}
				}

			// Fire this instance's event(s)
			if (PropertyChangedEx != null)
                foreach (PropertyChangedExEventHandler singleCast in PropertyChangedEx.GetInvocationList())
				{
					try
					{
						singleCast(this, exArgs);
					}
					catch (Exception ex)
					{
						// Catch here to allow other handlers to continue executing
						ServiceNotification.NotifyError(this, ex.Message);
					}
				}

			// Fire this class's static event
			if (PropertyChangedExGlobal != null)
                foreach (PropertyChangedExEventHandler singleCast in PropertyChangedExGlobal.GetInvocationList())
				{
					try
					{
						singleCast(this, exArgs);
					}
					catch (Exception ex)
					{
						// Catch here to allow other handlers to continue executing
						ServiceNotification.NotifyError(this, ex.Message);
					}
				}
		}

		/// <summary>
		/// Add some items without triggering events. This function
		/// allows for quicker loading of the structure, as events
		/// are not processed with this function.
		/// </summary>
		/// <typeparam name="T">The type of each item being added.</typeparam>
		/// <param name="items">The list of items to add</param>
		/// <param name="firstIndex">The index of the first item to add
		/// in the list being added to this branch.</param>
		protected void AddItemsWithoutEvents<T>(IList<T> items, int firstIndex) where T: TreeItemModel
		{
			int i = firstIndex;
			foreach (T item in items)
			{
				// Items go in at consecutive positions from firstIndex, in list order; firstIndex
				// must be between 0 and the child count.
				_children.Insert(i++, item);
				// OnAddChild still runs so that subclasses keep their own state and XML in step,
				// even though no events fire.
				OnAddChild(item);
			}
		}

		protected void FireChildAdded(TreeItemModel model)
		{
			if (!EventsEnabled || !EventsEnabledGlobal) return;
			if (ChildItemsChanged != null)
				ChildItemsChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, model));
			if (ChildItemsChangedGlobal != null)
				ChildItemsChangedGlobal(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, model));
		}
		protected void FireChildRemoved(TreeItemModel model)
		{
			if (!EventsEnabled || !EventsEnabledGlobal) return;
			if (ChildItemsChanged != null)
				ChildItemsChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Remove, model));
			if (ChildItemsChangedGlobal != null)
				ChildItemsChangedGlobal(this, new CollectionChangeEventArgs(CollectionChangeAction.Remove, model));
		}
		protected void FireChildrenRefresh()
		{
			if (!EventsEnabled || !EventsEnabledGlobal) return;
			if (ChildItemsChanged != null)
				ChildItemsChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
			if (ChildItemsChangedGlobal != null)
				ChildItemsChangedGlobal(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
		}

		/// <summary>
		/// Compare two lists and fire events for each difference
		/// </summary>
		/// <param name="oldValues"></param>
		/// <param name="newValues"></param>
		protected void FireEvents(Dictionary<string, object> oldValues, Dictionary<string, object> newValues)
		{
			// Every key in newValues must also be in oldValues, or the indexer throws
			// KeyNotFoundException.
			if (!EventsEnabled) return;
			foreach (KeyValuePair<string, object> kvp in newValues)
			{
				NotifyPropertyChanged(kvp.Key, oldValues[kvp.Key], kvp.Value);
			}
		}

		/// <summary>
		/// Get the current values of the properties that may change
		/// as a result of a change to the child items. This base method
		/// does nothing, it is meant to be overriden.
		/// </summary>
		/// <param name="child"></param>
		/// <returns></returns>
		protected virtual Dictionary<string, object> OnGetPropertyValues(TreeItemModel child)
		{
			// Returning null when events are off is safe only because FireEvents returns before
			// reading the dictionaries.
			if (!EventsEnabled) return null;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Get the properties that will change as a result of
		/// addition of a child item. This base method does nothing,
		/// it is meant to be overriden.
		/// </summary>
		/// <param name="child"></param>
		/// <returns></returns>
		protected virtual Dictionary<string, object> OnAddChild(TreeItemModel child)
		{
			if (!EventsEnabled) return null;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Get the properties that will change as a result of
		/// clearing the child items. This base method does nothing,
		/// it is meant to be overriden.
		/// </summary>
		/// <param name="oldChildren">The list of old children</param>
		/// <returns></returns>
		protected virtual Dictionary<string, object> OnClearChildItems(List<TreeItemModel> oldChildren)
		{
			if (!EventsEnabled) return null;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Get the properties that will change as a result of
		/// deleting a child item. This base method does nothing,
		/// it is meant to be overriden.
		/// </summary>
		/// <param name="child"></param>
		/// <returns></returns>
		protected virtual Dictionary<string, object> OnDeleteChild(TreeItemModel child)
		{
			if (!EventsEnabled) return null;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Get the properties that will change as a result of
		/// inserting a child after another child.
		/// This base method does nothing,
		/// it is meant to be overriden.
		/// </summary>
		/// <param name="child"></param>
		/// <returns></returns>
		protected virtual Dictionary<string, object> OnInsertChildAfter(TreeItemModel child, TreeItemModel after)
		{
			if (!EventsEnabled) return null;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Get the properties that will change as a result of
		/// moving a child after another child.
		/// This base method does nothing,
		/// it is meant to be overriden.
		/// </summary>
		/// <param name="child"></param>
		/// <returns></returns>
		protected virtual Dictionary<string, object> OnMoveChildAfter(TreeItemModel child, TreeItemModel after)
		{
			if (!EventsEnabled) return null;
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Remove some items in this tree without triggering events.
		/// This function allows for quicker removing of items from
		/// branch, as events are not processed with this function.
		/// </summary>
		/// <typeparam name="T">The type of each item being removed.</typeparam>
		/// <returns>The index of the earliest removed item</returns>
		protected int RemoveItemsWithoutEvents<T>() where T : TreeItemModel
		{
			int index = 0;
			// Walking backwards keeps the earlier indexes valid while items are removed.
			for (int i = _children.Count - 1; i >= 0; --i)
			{
				T tchild = _children[i] as T;
				if (tchild != null)
				{
					_children.RemoveAt(i);
					// Because the loop runs downwards, the last match found is the earliest one;
					// with no match the result is 0.
					index = i;
					// OnDeleteChild runs for each removed item, so subclasses can remove the
					// matching XML node.
					OnDeleteChild(tchild);
				}
			}
			return index;
		}
	}
}
