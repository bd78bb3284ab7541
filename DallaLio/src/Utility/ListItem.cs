namespace DallaLio.Utility
{
    /// <summary>
    /// This class provides a generic implementation for inheritors to form a containment list.
    /// With this implementation, objects are capable of belonging to at most one list.
    /// Objects may wish to hold multiple lists of objects, in which case they should provide a collection of listItems.
    /// It may be benificial to switch objects  manually between lists by link manipulation to avoid memory allocations.
    /// In addition, this class provides iterator related methods in order for lists to be iterated over in success, non-failure conditions.
    /// </summary>
    /// <typeparam name="T">The container, and inheritor of this ListItem<T> class</typeparam>
    public abstract class ListItem<T> where T : class
    {
        private ListItem<T> next;
        private ListItem<T> prev;
        private bool isInList;

        /// <summary>
        /// Reflects whether the given item is currently part of a list.
        /// </summary>
        public bool IsInList
        {
            get
            {
                return this.isInList;
            }
        }

        /// <summary>
        /// Get the next list element of this list node.  Null if this object is not in a list.
        /// </summary>
        public T Next
        {
            get
            {
                return this.next as T;
            }
        }

        /// <summary>
        /// Add this object to a list with the given head.  If the given head is null, an empty list is created.  
        /// Links are updated, or the list head is switched in on itself on an empty list.
        /// If the given list head is not null, this object is stored in the head position.
        /// If the given item was inserted in the head position, the new head is automatically returned.
        /// </summary>
        public T AddToList(ListItem<T> head)
        {
            // An item already in some list is not moved, and the head passed in is returned
            // unchanged.
            if (this.isInList)
            {
                return head as T;
            }

            // Items are always added at the front, so the returned head is this item.
            this.next = head;
            if (head != null)
            {
                head.prev = this;
            }

            this.prev = null;
            head = this;

            this.isInList = true;
            return head as T;
        }

        /// <summary>
        /// Remove this object from a list with the given head.  If the given head is null, an empty list was passed in.
        /// Links are updated, and appropriate null links are added to update the list.
        /// If the given list head is not nil, nothing is done to the head.
        /// If the given list head is not null and the item was an element of the head of its given list, the
        /// new head is automatically returned.
        /// </summary>
        public T RemoveFromList(ListItem<T> head)
        {
            // This item is not linked, so the head passed in is returned unchanged.
            if (!this.isInList)
            {
                return head as T;
            }

            this.isInList = false;
            if (this.prev != null)
            {
                this.prev.next = this.next;
            }
            else
            {
                // An item with no prev is taken to be the head, so its successor becomes the new
                // head whatever head was passed in.
                head = this.next;
            }

            if (this.next != null)
            {
                this.next.prev = this.prev;
            }

            this.next = null;
            this.prev = null;

            return head as T;
        }
    }
}
