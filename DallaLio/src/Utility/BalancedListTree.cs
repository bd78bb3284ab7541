namespace DallaLio.Utility
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a tree of objects with identifiers.  Binary tree balanced by number of nodes.
    /// </summary>
    public class BalancedListTree<T> where T : IIdentified
    {
        /// <summary>
        /// Items live in two structures at once: a red-black tree ordered by identifier and a
        /// doubly linked list in the same sorted order. The list head and end are sentinels that
        /// hold no item.
        /// </summary>
        private BalancedListTreeNode<T> listHead;
        private BalancedListTreeNode<T> listEnd;
        /// <summary>
        /// One shared sentinel stands for every empty child and the root's parent, so rotations and
        /// recoloring can read its links and color without null checks.
        /// </summary>
        private BalancedListTreeNode<T> sentinel;
        private BalancedListTreeNode<T> treeRoot;
        private int size;

        /// <summary>
        /// Construct a new, empty, BalancedListTree.
        /// </summary>
        public BalancedListTree()
        {
            this.listHead = new BalancedListTreeNode<T>(default(T));
            this.listEnd = new BalancedListTreeNode<T>(default(T));
            this.sentinel = new BalancedListTreeNode<T>(default(T));
            this.size = 0;
            this.treeRoot = this.sentinel;

            this.sentinel.Left = this.sentinel;
            this.sentinel.Right = this.sentinel;
            this.sentinel.Parent = this.sentinel;
            // The sentinel must stay black, because the balancing code treats empty leaves as
            // black when it reads uncle and sibling colors.
            this.sentinel.Color = BalancedListTreeNode<T>.TreeColor.Black;

            // Both list sentinels point at themselves at their outer ends, so an empty list has
            // ListStart equal to ListEnd.
            this.listHead.Next = listEnd;
            this.listHead.Prev = this.listHead;
            this.listEnd.Prev = this.listHead;
            this.listEnd.Next = this.listEnd;
        }

        /// <summary>
        /// First element of list.
        /// </summary>
        public BalancedListTreeNode<T> ListStart
        {
            get
            {
                return this.listHead.Next;
            }
        }

        /// <summary>
        /// Last element of list.
        /// </summary>
        public BalancedListTreeNode<T> ListEnd
        {
            get
            {
                return this.listEnd;
            }
        }

        /// <summary>
        /// Self-reference, which terminates all ends of a tree.
        /// </summary>
        public BalancedListTreeNode<T> Null
        {
            get 
            {
                return this.sentinel;
            }
        }

        /// <summary>
        /// Root of the binary tree.
        /// </summary>
        public BalancedListTreeNode<T> TreeRoot
        {
            get
            {
                return this.treeRoot;
            }
        }

        /// <summary>
        /// Number of contained items.
        /// </summary>
        public int Count
        {
            get
            {
                return this.size;
            }
        }

        /// <summary>
        /// Rotate a subtree of the tree left, with the specified node as the root.
        /// </summary>
        private void RotateLeft(BalancedListTreeNode<T> node)
        {
            //Pull up right expression into parent expression.
            BalancedListTreeNode<T> newRoot = node.Right;
            newRoot.Parent = node.Parent;
            // Replace on the sentinel parent is harmless, and the root check below then repoints
            // treeRoot.
            newRoot.Parent.Replace(node, newRoot);

            //Replace right expression with left sub-expression.
            node.Right = newRoot.Left;
            // When the moved subtree is empty, this writes the sentinel's Parent, which the delete
            // fix-up relies on for its splice.
            node.Right.Parent = node;

            //Make parent's old expression the new left sub-expression.
            newRoot.Left = node;
            node.Parent = newRoot;

            //If the node moved to the root, change the root.
            if (newRoot.Parent == this.sentinel)
            {
                this.treeRoot = newRoot;
            }
        }

        /// <summary>
        /// Rotate a subtree of the tree to the right, with the specified node as a root.
        /// </summary>
        private void RotateRight(BalancedListTreeNode<T> node)
        {
            //Pull up left expression into parent expression.
            BalancedListTreeNode<T> newRoot = node.Left;
            newRoot.Parent = node.Parent;
            newRoot.Parent.Replace(node, newRoot);

            //Replace left expression with right sub-expression.
            node.Left = newRoot.Right;
            node.Left.Parent = node;

            //Make parent's old left sub-expression the new left sub-expression.
            newRoot.Right = node;
            node.Parent = newRoot;

            //If the node moved to the root, change the root.
            if (newRoot.Parent == this.sentinel)
            {
                this.treeRoot = newRoot;
            }
        }

        /// <summary>
        /// If rotateLeft is true, rotate node's subtree left.  Otherwise, rotate node's subtree right.
        /// </summary>
        private void ConditionalRotate(BalancedListTreeNode<T> node, bool rotateLeft)
        {
            if (rotateLeft)
            {
                this.RotateLeft(node);
                return;
            }

            this.RotateRight(node);
        }

        /// <summary>
        /// Search the tree for a node with the specified identifier and return if it is present.
        /// </summary>
        public BalancedListTreeNode<T> Find(int identifier)
        {
            BalancedListTreeNode<T> nodePointer = this.treeRoot;

            //Traverse the tree until a node with the given identifier is found, or we reach a sentinel null node.
            while (nodePointer != this.sentinel)
            {
                if (nodePointer.Object.Identifier == identifier)
                {
                    return nodePointer;
                }

                if (identifier < nodePointer.Object.Identifier)
                {
                    nodePointer = nodePointer.Left;
                }
                else
                {
                    nodePointer = nodePointer.Right;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the list-first node whose identifier ANDed with mask equals identifier. The
        /// descent compares the unmasked identifier, so it only works when masked matches sit next
        /// to each other in sorted order, for example when the mask keeps high bits. With
        /// identifier 0x100 and mask 0xF00, ids 0x100 to 0x1FF match.
        /// </summary>
        public BalancedListTreeNode<T> FindFirstMasked(int identifier, int mask)
        {
            BalancedListTreeNode<T> nodePointer = this.treeRoot;

            //Traverse the tree until a node with the given identifier is found, or we reach a sentinel null node.
            while (nodePointer != this.sentinel)
            {
                if ((nodePointer.Object.Identifier & mask) == identifier)
                {
                    // The tree hit may be any match. Walking back through the list finds the
                    // lowest matching id.
                    while (nodePointer.Prev != this.listHead)
                    {
                        if ((nodePointer.Prev.Object.Identifier & mask) == identifier)
                        {
                            nodePointer = nodePointer.Prev;
                        }
                        else
                        {
                            break;
                        }
                    }

                    return nodePointer;
                }
                else if (identifier < nodePointer.Object.Identifier)
                {
                    nodePointer = nodePointer.Left;
                }
                else
                {
                    nodePointer = nodePointer.Right;
                }
            }

            return null;
        }

        /// <summary>
        /// Insert the given node into the tree.
        /// </summary>
        public void Insert(BalancedListTreeNode<T> node)
        {
            // Size grows before any checks, so every node passed in is counted, duplicates
            // included.
            this.size++;

            node.Left = this.sentinel;
            node.Right = this.sentinel;
            node.Parent = this.sentinel;
            // New nodes start red so black heights stay unchanged, and only a red parent needs
            // fixing afterwards.
            node.Color = BalancedListTreeNode<T>.TreeColor.Red;

            //If tree is empty, the node is the root of the tree.
            if (this.treeRoot == this.sentinel)
            {
                this.treeRoot = node;
                node.Prev = this.listHead;
                this.listHead.Next = node;
                node.Next = this.listEnd;
                
                node.Prev.Next = node;
                node.Next.Prev = node;
            }
            else
            {
                BalancedListTreeNode<T> rover = this.treeRoot;

                while (true)
                {
                    //Given node is less than the current node.  
                    //Take left branch of tree.  If this branch does not exist, append it.  Otherwise, continue traversing the tree.
                    int comparisonResult = node.CompareTo(rover);
                    // Equal identifiers go right, so duplicates are kept and sit after existing
                    // ones in the list.
                    if (comparisonResult < 0)
                    {
                        if (rover.Left == this.sentinel)
                        {
                            rover.Left = node;
                            node.Parent = rover;

                            // A new left leaf goes directly before its parent in sorted order, so
                            // it is spliced into the list there. This keeps the list sorted
                            // without a separate search.
                            node.Prev = rover.Prev;
                            node.Next = rover;

                            node.Prev.Next = node;
                            node.Next.Prev = node;

                            break;
                        }

                        rover = rover.Left;
                    }
                    //Given node is not less than the current node.  
                    //Take right branch of tree.  If this branch does not exist, append it.  Otherwise, continue traversing the tree.
                    else
                    {
                        if (rover.Right == this.sentinel)
                        {
                            rover.Right = node;
                            node.Parent = rover;

                            // A new right leaf goes directly after its parent in sorted order.
                            node.Prev = rover;
                            node.Next = rover.Next;

                            node.Prev.Next = node;
                            node.Next.Prev = node;

                            break;
                        }

                        rover = rover.Right;
                    }
                }
            }

            this.InsertBalance(node);
        }

        /// <summary>
        /// Remove the node with the given identifier.
        /// </summary>
        public void Remove(int identifier)
        {
            // An unknown identifier is ignored silently. With duplicates, only the node Find
            // reaches first is removed.
            BalancedListTreeNode<T> removalCandidate = this.Find(identifier);

            if (removalCandidate == null)
            {
                return;
            }

            this.Remove(removalCandidate);
        }

        /// <summary>
        /// Remove the given node from the tree.
        /// </summary>
        public void Remove(BalancedListTreeNode<T> node)
        {
            // The node must currently be in this tree, because the count drops without any check.
            this.size--;

            //If the node has two children, replace it with its successor.
            if (node.Left != this.sentinel && node.Right != this.sentinel)
            {
                // With two children, the list successor is the tree's in-order successor and has
                // no left child. It is unlinked recursively and then takes over this node's
                // position, links and color, so no items are copied.
                BalancedListTreeNode<T> successor = node.Next;

                //Remove successor from tree.
                this.Remove(successor);
                // This undoes the extra decrement made by the recursive call, so the count falls
                // by one overall.
                this.size++;

                //Copy links to successor.
                successor.Next = node.Next;
                successor.Prev = node.Prev;
                successor.Parent = node.Parent;
                successor.Left = node.Left;
                successor.Right = node.Right;
                successor.Color = node.Color;
                
                //Update links to successor.
                successor.Next.Prev = successor;
                successor.Prev.Next = successor;
                successor.Right.Parent = successor;
                successor.Left.Parent = successor;
                successor.Parent.Replace(node, successor);

                //Nullify node being removed.
                node.Next = null;
                node.Prev = null;
                node.Left = null;
                node.Right = null;
                node.Parent = null;

                //If the node moved to the root, change the root.
                if (successor.Parent == this.sentinel)
                {
                    this.treeRoot = successor;
                }

                return;
            }

            //Determine which child node (if any components) to replace node with.
            BalancedListTreeNode<T> splicedChild = node.Left != this.sentinel ? node.Left : node.Right;

            //If there are no subsequent subtrees, but node is black, it violates the following tree property:
            //"All leaf types must be colored black."
            if (splicedChild == this.sentinel && node.Color == BalancedListTreeNode<T>.TreeColor.Black)
            {
                node.Color = BalancedListTreeNode<T>.TreeColor.Red;
                this.DeleteBalance(node);
            }

            //Patch links removing this node and descendents.
            node.Next.Prev = node.Prev;
            node.Prev.Next = node.Next;

            node.Next = null;
            node.Prev = null;

            splicedChild.Parent = node.Parent;
            splicedChild.Parent.Replace(node, splicedChild);

            //Nullify removed node links.
            node.Left = null;
            node.Right = null;
            node.Parent = null;

            if (splicedChild.Parent == this.sentinel)
            {
                this.treeRoot = splicedChild;
            }

            // A leaf handled above was recolored red, so it skips this step. Otherwise a red child
            // takes over the lost black.
            if (node.Color == BalancedListTreeNode<T>.TreeColor.Black)
            {
                if (splicedChild.Color == BalancedListTreeNode<T>.TreeColor.Red)
                {
                    splicedChild.Color = BalancedListTreeNode<T>.TreeColor.Black;
                }
                else if (splicedChild != this.sentinel)
                {
                    this.DeleteBalance(splicedChild);
                }
            }
        }
        
        /// <summary>
        /// Ensure insert node does not violate the following properties:
        /// * Every other property holds.
        /// * Every node is either red or black.
        /// * The root is black.
        /// * Every leaf is black.
        /// * If a node is red, both of its children are black.
        /// * Every path from a node to a null leaf contains the same number of black nodes. 
        /// </summary>
        private void InsertBalance(BalancedListTreeNode<T> insert)
        {
            //Property 1: The root is black.
            if (insert.Parent == this.sentinel)
            {
                insert.Color = BalancedListTreeNode<T>.TreeColor.Black;
                return;
            }

            //Property 2: If a node is red, both of its children are black.
            if (insert.Parent.Color == BalancedListTreeNode<T>.TreeColor.Black)
            {
                return;
            }

            // The parent is red, so it is not the root, and a grandparent and uncle (possibly the
            // sentinel) exist.
            BalancedListTreeNode<T> uncle = insert.Uncle;

            if (uncle.Color == BalancedListTreeNode<T>.TreeColor.Red)
            {
                insert.Parent.Color = BalancedListTreeNode<T>.TreeColor.Black;
                uncle.Color = BalancedListTreeNode<T>.TreeColor.Black;

                insert.Parent.Parent.Color = BalancedListTreeNode<T>.TreeColor.Red;

                // Recoloring can move a red-red conflict up to the grandparent, so the fix-up
                // repeats there.
                this.InsertBalance(insert.Parent.Parent);
                return;
            }

            // An inner grandchild is rotated to the outside first, so one grandparent rotation
            // then fixes the case.
            if (!insert.IsLeft() && insert.Parent.IsLeft())
            {
                this.RotateLeft(insert.Parent);

                insert = insert.Left;
            }
            else if (insert.IsLeft() && !insert.Parent.IsLeft())
            {
                this.RotateRight(insert.Parent);

                insert = insert.Right;
            }

            insert.Parent.Color = BalancedListTreeNode<T>.TreeColor.Black;
            insert.Parent.Parent.Color = BalancedListTreeNode<T>.TreeColor.Red;

            // After the step above, node and parent lie on the same side, so the grandparent
            // rotates away from that side.
            this.ConditionalRotate(insert.Parent.Parent, !insert.IsLeft() || !insert.Parent.IsLeft());
        }

        /// <summary>
        /// Ensure tree does not violate the following proprety:
        /// * Every path from a node to a leaf contains the same number of black nodes.
        /// </summary>
        private void DeleteBalance(BalancedListTreeNode<T> node)
        {
            //Case 1: node is the root.
            if (node.Parent == this.sentinel)
            {
                //Keep the backtracking procedure from recursing any further.
                return;
            }

            //Sibling always exists because node is not the root and all leave nodes are valid tree nodes.
            BalancedListTreeNode<T> sibling = node.Sibling;

            //Case 2: node's sibling is red.
            if (sibling.Color == BalancedListTreeNode<T>.TreeColor.Red)
            {
                node.Parent.Color = BalancedListTreeNode<T>.TreeColor.Red;
                sibling.Color = BalancedListTreeNode<T>.TreeColor.Black;

                //Rotate node's parent's subtree so that sibling becomes parent.
                this.ConditionalRotate(node.Parent, node.IsLeft());
                
                //Reevaluate sibling.
                sibling = node.Sibling;
            }

            //Case 3: node has no red nodes above it, and has no red nodes below it.
            if (node.Parent.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Left.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Right.Color == BalancedListTreeNode<T>.TreeColor.Black)
            {
                sibling.Color = BalancedListTreeNode<T>.TreeColor.Red;

                //Recurse on parent due to loss of black depth.
                this.DeleteBalance(node.Parent);
                return;
            }

            //Case 4: node has one red node, which is the parent.
            if (node.Parent.Color == BalancedListTreeNode<T>.TreeColor.Red &&
                sibling.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Left.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Right.Color == BalancedListTreeNode<T>.TreeColor.Black)
            {
                //Recolor and fix property.
                node.Parent.Color = BalancedListTreeNode<T>.TreeColor.Black;
                sibling.Color = BalancedListTreeNode<T>.TreeColor.Red;
                return;
            }

            //Case 5: There exists a red node below sibling.
            if (node.IsLeft() &&
                sibling.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Left.Color == BalancedListTreeNode<T>.TreeColor.Red &&
                sibling.Right.Color == BalancedListTreeNode<T>.TreeColor.Black)
            { 
                //Compensate by coloring red.
                sibling.Color = BalancedListTreeNode<T>.TreeColor.Red;
                
                //Recolor and fix property.
                sibling.Left.Color = BalancedListTreeNode<T>.TreeColor.Black;

                //Change layout and adequately satisfy Case 6.
                this.RotateRight(sibling);

                //Regenerate sibling after layout change.
                sibling = node.Sibling;
            }
            else if (!node.IsLeft() &&
                sibling.Color == BalancedListTreeNode<T>.TreeColor.Black &&
                sibling.Right.Color == BalancedListTreeNode<T>.TreeColor.Red &&
                sibling.Left.Color == BalancedListTreeNode<T>.TreeColor.Black)
            {
                //Compensate by coloring red.
                sibling.Color = BalancedListTreeNode<T>.TreeColor.Red;

                //Recolor and fix property.
                sibling.Right.Color = BalancedListTreeNode<T>.TreeColor.Black;

                //Change layout and adequately satisfy Case 6.
                this.RotateLeft(sibling);
                
                //Regenerate sibling after layout change.
                sibling = node.Sibling;
            }

            //Case 6: Compensate by recoloring and rotating.
            sibling.Color = node.Parent.Color;
            node.Parent.Color = BalancedListTreeNode<T>.TreeColor.Black;

            // The sibling's outer child is red here after case 5. Making it black and rotating
            // restores the lost black depth.
            if (node.IsLeft())
            {
                sibling.Right.Color = BalancedListTreeNode<T>.TreeColor.Black;
                this.RotateLeft(node.Parent);
            }
            else
            {
                sibling.Left.Color = BalancedListTreeNode<T>.TreeColor.Black;
                this.RotateRight(node.Parent);
            }
        }
    }
}
