using System;
using System.Windows.Controls;
using Microsoft.Phone.Controls.Primitives;

namespace MopReader.Views
{
    /// <summary>
    /// Represents a base implementation of ILoopingSelectorDataSource
    /// </summary>
    public abstract class LoopingDataSourceBase : ILoopingSelectorDataSource
    {
        #region Implementation of ILoopingSelectorDataSource

        /// <summary>
        /// Base of a data source for the Toolkit LoopingSelector. Subclasses supply neighbouring
        /// items through GetNext and GetPrevious, and this class stores the centred item and raises
        /// SelectionChanged.
        /// </summary>
        private object selectedItem;

        /// <summary>
        /// Returns the next item in the data source
        /// </summary>
        /// <param name="relativeTo">
        /// The item from which to retrieve the next result.
        /// </param>
        /// <returns>
        /// The next item in the data source.
        /// </returns>
        public abstract object GetNext(object relativeTo);

        /// <summary>
        /// Returns the previous item in the data source.
        /// </summary>
        /// <param name="relativeTo">
        /// The item from which to retrieve the next result.
        /// </param>
        /// <returns>
        /// The previous item in the data source.
        /// </returns>
        public abstract object GetPrevious(object relativeTo);

        /// <summary>
        /// Gets or sets a value indicating which object is currently centered in the list picker.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }

            set
            {
                // Object.Equals accepts null on either side and uses the item's own Equals.
                // Assigning an equal but different instance raises no event and keeps the stored
                // instance.
                if (!(Object.Equals(this.selectedItem, value)))
                {
                    // The old value is captured before the overwrite so the event can report both
                    // values.
                    object oldValue = this.selectedItem;
                    this.selectedItem = value;
                    OnSelectionChanged(oldValue, this.selectedItem);
                }
            }
        }

        /// <summary>
        /// Occurs when a new item is selected by the looping data source
        /// </summary>
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        #endregion Implementation of ILoopingSelectorDataSource

        #region Virtual Methods

        /// <summary>
        /// Raises the SelectionChanged event.
        /// </summary>
        /// <param name="oldSelectedItem">
        /// The SelectedItem value before the update.
        /// </param>
        /// <param name="newSelectedItem">
        /// The SelectedItem value after the update.
        /// </param>
        protected virtual void OnSelectionChanged(object oldSelectedItem, object newSelectedItem)
        {
            // Raising the event when there are no subscribers gives a NullReferenceException, 
            // so we need to get a reference to the event, check if it is null, and then raise the event 
            // if there are subscribers.  But there is a problem with this pattern, because we could 
            // actually clear the event after we check for null in this thread, and before the event would 
            // be raised in the other thread.  So we just use a temporary reference and raise that instead.  
            // This still suffers from the situation where you could clear the event after we hold this 
            // reference, but we don't clear it here.
            EventHandler<SelectionChangedEventArgs> tempSelectionChanged = this.SelectionChanged;
            if (tempSelectionChanged != null)
            {
                // Each value is wrapped in a one-element array. On the first selection the removed
                // list holds a single null rather than being empty.
                tempSelectionChanged(this, new System.Windows.Controls.SelectionChangedEventArgs(new object[] { oldSelectedItem }, new object[] { newSelectedItem }));
            }
        }

        #endregion Virtual Methods
    }
}
