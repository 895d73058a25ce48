namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Defines the key values for used attributes in a binaryTree node.
    /// </summary>
    public enum BinaryTreeElement
    {
        /// <summary>
        /// The left child item of this node
        /// </summary>
        LeftKey=0,
        /// <summary>
        /// The right child item of this node
        /// </summary>
        RightKey=1,
        /// <summary>
        /// The parent item of this node
        /// </summary>
        ParentKey=2,
        /// <summary>
        /// the root item of all object chained to this node
        /// </summary>
        ChildsRoot=3,
        /// <summary>
        /// The root node of this node.
        /// </summary>
        RootOwner=4,
        /// <summary>
        /// The number of child items attached to this node.
        /// </summary>
        ChildCount=5
    }
    /// <summary>
    /// Specifies the common type of a storageStructure.
    /// </summary>
    public enum NodeType:byte
    {
        /// <summary>
        /// A standard node containing one value and its attributes.
        /// </summary>
        StandardNode=0,
        /// <summary>
        /// Every kind has an explicit number in a byte-backed enum, so each fits in one byte.
        /// Renumbering a member changes the byte it maps to. In the attribute enums below, User1
        /// and User2 are 6 and 7 in both, which leaves gaps at 3 to 5 and 1 to 5.
        /// </summary>
        SequentialNode=1,
        /// <summary>
        /// Casting any other byte to NodeType gives an unnamed value rather than an error, so
        /// values outside 0 to 2 must be checked where they are read. The trailing comma adds no
        /// member.
        /// </summary>
        AlternativeNode=2,
        
    }
    /// <summary>
    /// Specifies the possible attributes for this type of node.
    /// </summary>
    public enum Node_AttributeItem:byte
    {
        /// <summary>
        /// The type of node.
        /// </summary>
        Node_Type=0,
        /// <summary>
        /// The informative attribute for compression type. By default this value is ignored. 
        /// </summary>
        Node_InformativeCompressionMethod=1,
        /// <summary>
        /// Specifies the possibility to Add child attribute sections. Is this value reach 256, it must be suppressed.
        /// </summary>
        Node_AdditionnalSections=2,
        /// <summary>
        /// User defined attribute, such as nodename and others.
        /// </summary>
        User1=6,
        /// <summary>
        /// User defined attribute, such as nodename and others.
        /// </summary>
        User2=7
    }
    /// <summary>
    /// Specifies available informations in sequential node child attributes.
    /// </summary>
    public enum SequentialChildAttribute:byte
    {
        /// <summary>
        /// The informative attribute for compression type. By default this value is ignored. 
        /// </summary>
        InformativeCompressionMethod=0,
        /// <summary>
        /// User defined attribute, such as nodename and others.
        /// </summary>
        User1=6,
        /// <summary>
        /// User defined attribute, such as nodename and others.
        /// </summary>
        User2=7
    }
}
