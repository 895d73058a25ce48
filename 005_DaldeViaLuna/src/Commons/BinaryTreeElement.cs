/*
 * Numbers the link slots that binary-tree node GetElement and SetElement address.
 */
namespace DaldeVia.Luna.Commons
{
    public enum BinaryTreeElement
    {
        LeftKey = 0,
        RightKey = 1,
        ParentKey = 2,
        ChildsRoot = 3,
        RootOwner = 4,
        ChildCount = 5
    }
}
