/*
 * Node of a red-black tree ordered by its object's Identifier, also linked to neighbours through
 * Next and Prev.
 */
namespace DallaLio.Utility
{
    public class BalancedListTreeNode<T> where T : IIdentified
    {
        public enum TreeColor { Black, Red }
        internal BalancedListTreeNode<T> Next;
        internal BalancedListTreeNode<T> Prev;
        internal BalancedListTreeNode<T> Parent, Left, Right;
        internal TreeColor Color;
		
        protected T obj;
		
        public T Object
        {
            get { return obj; }
        }

        public BalancedListTreeNode(T obj)
        {
            // Every new node starts black.
            this.Color = TreeColor.Black;
            this.obj = obj;
        }

        /// <summary>
        /// Needs a non-null Parent; Uncle also needs a grandparent.
        /// </summary>
        public BalancedListTreeNode<T> Sibling
        {
            get
            {
                if (this != Parent.Right)
                    return Parent.Right;
                else
                    return Parent.Left;
            }
        }

        public BalancedListTreeNode<T> Uncle
        {
            get
            {
                return Parent.Sibling;
            }
        }

        /// <summary>
        /// Equal identifiers compare as 0.
        /// </summary>
        public int CompareTo(BalancedListTreeNode<T> node)
        {
            if(this.obj.Identifier < node.obj.Identifier)
            {
                return -1;
            }
            else if(this.obj.Identifier > node.obj.Identifier)
            {
                return 1;
            }

            return 0; 
        }

        /// <summary>
        /// Only Left is checked: when current is not the left child, the right link is overwritten,
        /// so callers must pass an actual child.
        /// </summary>
        public void Replace(BalancedListTreeNode<T> current, BalancedListTreeNode<T> replacer)
        {
            if(Left == current)
            {
                Left = replacer;
            }
            else
            {
                Right = replacer;
            }
        }

        public bool IsLeft()
        {
            return this == Parent.Left;
        }
    }
}
