/*
 * Binary tree node holding a value, a stored height, and links to its parent and both children.
 */
namespace DaldeVia.Data.Collections
{
    class TreeNode<T>
    {
        internal int height;
        internal T data;

        internal TreeNode<T> parent = null;
        internal TreeNode<T> left = null;
        internal TreeNode<T> right = null;

        internal TreeNode(T d)
        {
            this.data = d;
        }
    }
}
