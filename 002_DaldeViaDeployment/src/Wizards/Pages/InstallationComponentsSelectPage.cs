/*
 * Shows the package's selectable components as a checkbox tree and keeps each component's
 * ComponentRuntimeSelected flag in step with its node. The tree is built from the children of the
 * root component. A component that is not selectable gets no node, but its children are attached
 * where it would have been. Checking a node also checks its ancestors and selects its hidden
 * descendants, and unchecking it clears all nodes below it. The install page appears only in
 * Custom mode with at least one selectable node, while the uninstall subclass always appears and
 * presets selections from each component's installed state.
 */
using System;
using System.IO;
using DaldeVia.Deployment.Package;
using System.Text;
using System.Drawing;
using System.Windows.Forms;


using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Installers;

namespace DaldeVia.Deployment.Wizards.Pages
{
    public class InstallationComponentsSelectPage : BaseWizardPage
    {
        public TreeView componentsSelector;
        public Label ComponentCaptionLb;
        public Panel panel1;
        public Panel panel2;
        public Label descriptionLb;
        protected StringFormat dirShowFormat = new StringFormat();

        private System.ComponentModel.IContainer components = null;

        private PackageInstallerProvider installerProvider;
        
        /// <summary>
        /// Lets StartPage build the tree only on its first successful call; later visits keep the
        /// nodes as they are.
        /// </summary>
        private bool isFirstStart = true;

        /// <summary>
        /// Number of nodes created by the last LoadComponentNodes call; it is reset there and read
        /// by CanShow.
        /// </summary>
        private int selectableNodes = 0;

        /// <summary>
        /// Leaves installerProvider null, so members that go through InstallerProvider are not
        /// usable on a page made this way.
        /// </summary>
        public InstallationComponentsSelectPage()
            : base(null)
        {
            InitializeComponent();
        }

        public InstallationComponentsSelectPage(PackageInstallerProvider installerProvider)
            : base(installerProvider.Package.ProductName)
        {
            this.installerProvider = installerProvider;

            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");

            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Form Designer
        
        private void InitializeComponent()
        {
            this.componentsSelector = new System.Windows.Forms.TreeView();
            this.ComponentCaptionLb = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.descriptionLb = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // componentsSelector
            // 
            this.componentsSelector.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.componentsSelector.CheckBoxes = true;
            this.componentsSelector.Dock = System.Windows.Forms.DockStyle.Fill;
            this.componentsSelector.Location = new System.Drawing.Point(0, 0);
            this.componentsSelector.Name = "componentsSelector";
            this.componentsSelector.Size = new System.Drawing.Size(297, 207);
            this.componentsSelector.TabIndex = 0;
            this.componentsSelector.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.componentsSelector_AfterCheck);
            this.componentsSelector.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.componentsSelector_AfterSelect);
            // 
            // ComponentCaptionLb
            // 
            this.ComponentCaptionLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.ComponentCaptionLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ComponentCaptionLb.Location = new System.Drawing.Point(0, 0);
            this.ComponentCaptionLb.Name = "ComponentCaptionLb";
            this.ComponentCaptionLb.Size = new System.Drawing.Size(488, 56);
            this.ComponentCaptionLb.TabIndex = 6;
            this.ComponentCaptionLb.Text = "Sélection de compostants à installer";
            this.ComponentCaptionLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.componentsSelector);
            this.panel1.Location = new System.Drawing.Point(3, 59);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(299, 209);
            this.panel1.TabIndex = 7;
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.descriptionLb);
            this.panel2.Location = new System.Drawing.Point(307, 59);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(180, 209);
            this.panel2.TabIndex = 8;
            // 
            // descriptionLb
            // 
            this.descriptionLb.Dock = System.Windows.Forms.DockStyle.Fill;
            this.descriptionLb.Location = new System.Drawing.Point(0, 0);
            this.descriptionLb.Name = "descriptionLb";
            this.descriptionLb.Size = new System.Drawing.Size(178, 207);
            this.descriptionLb.TabIndex = 0;
            this.descriptionLb.Text = "Description";
            // 
            // InstallationComponentsSelectPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.ComponentCaptionLb);
            this.Name = "InstallationComponentsSelectPage";
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
 
        #endregion

        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return installerProvider; }
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);

            ComponentCaptionLb.Text = g_svc.GetString("ComponentsSelect_Title");
        }

        public override bool CanShow
        {
            get 
            {
                object obj;

                // A missing InstallMode property hides the page, just as any mode other than
                // Custom does.
                if (!installerProvider.GetContextProperty("InstallMode", out obj) ||
                    (WizardInstallationMode)obj != WizardInstallationMode.Custom)
                    return false;
                
                // The tree is rebuilt here only to count selectable nodes. Because it is rebuilt
                // from each component's ComponentRuntimeSelected, which AfterCheck keeps current,
                // earlier choices carry over.
                LoadComponentNodes();

                return selectableNodes > 0;
            }

        }

        public override bool StartPage()
        {
            if (!base.StartPage())
                return false;

            if (isFirstStart)
            {
                isFirstStart = false;

                LoadComponentNodes();
            }
            return true;
        }

        public virtual void LoadComponentNodes()
        {
            componentsSelector.Nodes.Clear();
            selectableNodes = 0;

            // The root component itself never gets a node, and building starts from its children
            // with nothing forced off.
            PackageComponentsContainer container = InstallerProvider.Package.PackageComponents;
            
            // start building from the very root
            BuildComponentNode( container.Component(container.RootComponentGuid,false,true).ChildComponents
                              , componentsSelector.Nodes
                              , false );
        
        }

        /// <summary>
        /// Walks the components recursively. Example: a child A, selectable, has a child B, not
        /// selectable, whose child C is selectable. A becomes a top node, B gets no node, and C is
        /// added directly under A. forceUnselected is true when the nearest node above is
        /// unchecked.
        /// </summary>
        protected virtual void BuildComponentNode(Guid[] components, TreeNodeCollection nodes, bool forceUnselected)
        {
            PackageComponent pc = null;
            
            foreach (Guid guid in components)
            {
                pc = InstallerProvider.Package.PackageComponents.Component(guid,false,true);

                if (pc.ComponentSelectable)
                {
                    selectableNodes++;

                    // create tree node to handle component user interaction
                    TreeNode new_node = new TreeNode(pc.ComponentName);
                    
                    // Runs before the component's selection is read, so an override can change
                    // ComponentRuntimeSelected first, as the uninstall page does.
                    PreParseComponentNode(new_node,pc);
                    
                    // A node starts checked only if its component is selected and no unchecked
                    // node sits above it. The result is written back to the component. Example: if
                    // A is unchecked, C under it ends up unchecked even if it was preselected.
                    new_node.Checked = (!forceUnselected) && pc.ComponentRuntimeSelected;
                    pc.ComponentRuntimeSelected = new_node.Checked;

                    new_node.Tag = pc;

                    nodes.Add(new_node);

                    // build subnodes
                    BuildComponentNode(pc.ChildComponents,new_node.Nodes, !new_node.Checked);
                }
                else
                {
                    // build subnodes BUT DO NOT add this node to collection (not selectable)
                    BuildComponentNode(pc.ChildComponents, nodes, forceUnselected);
                }
            }
        }

        protected virtual void PreParseComponentNode(TreeNode node, PackageComponent component)
        {
        }

        void componentsSelector_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node != null && e.Node.Tag as PackageComponent != null)
            {
                // The text combines the component description with the formatted size of this node
                // and of its checked descendants.
                descriptionLb.Text = InstallerProvider.GlobalizationService.GetStringFmt("ComponentsSelect_Description"
                                , false
                                , ((PackageComponent)e.Node.Tag).ComponentDescription
                                , StringIO.GetFormattedSizeText( GetNodeComponentSize(e.Node)));
            }
            else
            {
                descriptionLb.Text = "";
            }
        }

        /// <summary>
        /// Recurses only through checked children. Example: a 10 MB node with a checked 5 MB child
        /// and an unchecked 3 MB child gives 15 MB, and anything below the unchecked child is
        /// skipped as well.
        /// </summary>
        private long GetNodeComponentSize(TreeNode treeNode)
        {
            long compSize = 0;

            if (treeNode.Tag as PackageComponent != null)
                compSize += ((PackageComponent)treeNode.Tag).CalculateComponentRequiredDiskSpace();

            foreach (TreeNode tnode in treeNode.Nodes )
            {
                if (tnode.Checked)
                {
                    compSize += GetNodeComponentSize(tnode);
                }
            }

            return compSize;
        }

        void componentsSelector_AfterCheck(object sender, TreeViewEventArgs e)
        {
 
            ((PackageComponent)e.Node.Tag).ComponentRuntimeSelected = e.Node.Checked;

            // checked all parents
            if (e.Node.Checked)
            {
                // Hidden components have no checkbox, so checking a node selects them through this
                // call instead; selectable children are left as they are.
                CheckHiddenChilds((PackageComponent)e.Node.Tag);

                TreeNode upParents = e.Node;

                // Walks up to the top of the tree, checking each ancestor and selecting its
                // component, so a checked node never sits under an unchecked one.
                while (upParents.Parent != null)
                {
                    upParents = upParents.Parent;

                    upParents.Checked = true;

                    ((PackageComponent)upParents.Tag).ComponentRuntimeSelected = true;
                }
            }
            else
            {
                UnCheckChilds(e.Node);
            }

            return;

        }

        /// <summary>
        /// Recursion stops at selectable components, so hidden components below a selectable child
        /// are not touched here.
        /// </summary>
        private void CheckHiddenChilds(PackageComponent item)
        {
            PackageComponent subItem;

            foreach (Guid item_guid in item.ChildComponents)
            {
                subItem = item.Component(item_guid, false);

                if (!subItem.ComponentSelectable)
                {
                    subItem.ComponentRuntimeSelected = true;

                    CheckHiddenChilds(subItem);
                }
            }

        }

        /// <summary>
        /// Clears only components that have nodes, so hidden components that CheckHiddenChilds
        /// selected keep ComponentRuntimeSelected set to true.
        /// </summary>
        private void UnCheckChilds(TreeNode treeNode)
        {
            foreach (TreeNode node in treeNode.Nodes)
            {
                ((PackageComponent)node.Tag).ComponentRuntimeSelected = false;
                node.Checked = false;

                UnCheckChilds(node);
            }

            return;
        }


    }

    // ######################################################################## 

    public class UnInstallationComponentsSelectPage : InstallationComponentsSelectPage
    {
        public UnInstallationComponentsSelectPage(PackageInstallerProvider installerProvider)
            : base(installerProvider)
        { 
        }

        /// <summary>
        /// Runs before BuildComponentNode reads the selection, so installed components start
        /// checked and all others start unchecked.
        /// </summary>
        protected override void  PreParseComponentNode(TreeNode node, PackageComponent component)
        {
 	        base.PreParseComponentNode(node, component);

            component.ComponentRuntimeSelected = component.Installed;
        }

        /// <summary>
        /// Shown whatever the install mode is and however many nodes exist.
        /// </summary>
        public override bool CanShow
        {
            get { return true; }
        }


    }


}
