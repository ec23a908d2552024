using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalreDex
{
    /// <summary>
    /// Built in code. With a flag it reviews the members an import will add, change or delete;
    /// without one it lists the errors and warnings an import left.
    /// </summary>
    internal class MemberChangeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// What SetupTree found. ElementChanges means at least one member needs review. NewElements
        /// means there is work, but only added members or SdsGuid updates. DocIsCurrent means
        /// nothing is to be applied.
        /// </summary>
        internal enum UpdateState
        {
            DocIsCurrent,
            ElementChanges,
            NewElements
        }

        // Indexes into the tree's image list.
        private const int TickedImage = 0;
        private const int ClearImage = 1;
        private const int BlankImage = 2;

        /// <summary>
        /// The connection choice stays hidden and unchecked here, so ImportConnections reads false.
        /// </summary>
        internal MemberChangeForm()
        {
            InitializeComponent();
        }

        internal MemberChangeForm(bool importConnections)
        {
            InitializeComponent();
            // The choice is only offered when connection design is in use; otherwise it stays off.
            ImportConnectionsCheck.Visible = importConnections;
            ImportConnectionsCheck.Checked = importConnections;
        }

        internal bool ImportConnections
        {
            get { return ImportConnectionsCheck.Checked; }
        }

        /// <summary>
        /// Fills the tree with the members grouped by what will happen to them. Unchanged and failed
        /// members are left out.
        /// </summary>
        internal UpdateState SetupTree(UIDocument uiDoc, List<DDXmlElement> elems, DateTime exportDate)
        {
            m_uiDoc = uiDoc;
            Text = string.Format(CultureInfo.CurrentCulture, "{0} - {1}",
                RevitRoundtrip.ElementChangeList, exportDate.ToString(CultureInfo.CurrentCulture));

            // Review wins over apply. A single modified member gives ElementChanges even when
            // every other member is new.
            bool needsReview = false;
            bool needsApply = false;
            MemberTree.BeginUpdate();
            foreach (DDXmlElement elem in elems)
            {
                string groupName;
                // States not listed here, such as unchanged or failed, fall to default. They add
                // no node and leave both flags as they are.
                switch (elem.ElementState)
                {
                    case DDElemState.Added:
                        groupName = RevitRoundtrip.Adding;
                        break;
                    case DDElemState.Modified:
                        groupName = RevitRoundtrip.Modifying;
                        break;
                    case DDElemState.Deleted:
                        groupName = RevitRoundtrip.Deleting;
                        break;
                    case DDElemState.Undelete:
                        groupName = RevitRoundtrip.Undeleting;
                        break;
                    case DDElemState.MatchChanged:
                        groupName = RevitRoundtrip.MatchChanged;
                        break;
                    case DDElemState.SelectFromSet:
                        groupName = RevitRoundtrip.SelectFromSet;
                        break;
                    case DDElemState.UpdateSdsGuid:
                        // Applied without review, like an added member.
                        needsApply = true;
                        continue;
                    default:
                        continue;
                }
                needsApply = true;
                if (DDElemState.Added != elem.ElementState)
                {
                    needsReview = true;
                }

                // A group is created when its first member arrives. Groups appear in the order
                // their states first occur, and a state with no members gets no group.
                TreeNode groupNode = FindGroup(groupName);
                TreeNode memberNode = AddNode(groupNode.Nodes, MemberText(elem),
                    elem.ReplaceElement ? TickedImage : ClearImage);
                // The tag is what marks a member node for UpdateResults, the click handler and
                // Zoom.
                memberNode.Tag = elem;
                bool first = true;
                foreach (ElementMatchInfo match in elem.FoundElementList)
                {
                    TreeNodeCollection changeNodes = memberNode.Nodes;
                    // For every other state the change lines of all matches hang directly under
                    // the member.
                    if (DDElemState.SelectFromSet == elem.ElementState)
                    {
                        // Each candidate gets a tick of its own, and exactly one is ticked: the first
                        // until the user picks another.
                        TreeNode matchNode = AddNode(memberNode.Nodes, MatchText(match),
                            first ? TickedImage : ClearImage);
                        matchNode.Tag = match;
                        changeNodes = matchNode.Nodes;
                    }
                    foreach (string change in match.ChangeList)
                    {
                        AddNode(changeNodes, change, BlankImage);
                    }
                    first = false;
                }
            }
            MemberTree.ExpandAll();
            MemberTree.EndUpdate();

            if (needsReview)
            {
                return UpdateState.ElementChanges;
            }
            return needsApply ? UpdateState.NewElements : UpdateState.DocIsCurrent;
        }

        /// <summary>
        /// Writes the ticks back into the members. A member picked from a set keeps only the ticked
        /// candidate.
        /// </summary>
        internal void UpdateResults()
        {
            foreach (TreeNode groupNode in MemberTree.Nodes)
            {
                foreach (TreeNode memberNode in groupNode.Nodes)
                {
                    // Only member nodes carry this tag, so other nodes at this level are skipped.
                    var elem = memberNode.Tag as DDXmlElement;
                    if (null == elem)
                    {
                        continue;
                    }
                    elem.ReplaceElement = (TickedImage == memberNode.ImageIndex);
                    if (DDElemState.SelectFromSet == elem.ElementState)
                    {
                        // This walks the tree nodes, not FoundElementList, so removing from the
                        // list does not disturb the loop.
                        foreach (TreeNode matchNode in memberNode.Nodes)
                        {
                            if (ClearImage == matchNode.ImageIndex)
                            {
                                // Clicks keep exactly one candidate ticked, so one match is left
                                // in the list.
                                elem.FoundElementList.Remove(matchNode.Tag as ElementMatchInfo);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the members that failed or were committed with warnings and returns how many.
        /// </summary>
        internal int ShowElementErrors(List<DDXmlElement> elems)
        {
            Text = RevitRoundtrip.ImportErrorList;
            MemberCancel.Visible = false;
            ZoomButton.Visible = false;
            ImportConnectionsCheck.Visible = false;
            // With only one button, Escape closes the list as OK does.
            CancelButton = MemberOK;

            int count = 0;
            MemberTree.BeginUpdate();
            foreach (DDXmlElement elem in elems)
            {
                string kind;
                // Error text makes the member an error whatever its state. A warning counts only
                // when there is no error.
                if (!string.IsNullOrEmpty(elem.ErrorString) || DDElemState.Error == elem.ElementState)
                {
                    kind = RevitRoundtrip.Error;
                }
                else if (elem.WarningOnImport)
                {
                    kind = RevitRoundtrip.Warning;
                }
                else
                {
                    continue;
                }
                TreeNode node = AddNode(MemberTree.Nodes, string.Format(CultureInfo.CurrentCulture,
                    "{0}: {1}", kind, MemberText(elem)), BlankImage);
                if (!string.IsNullOrEmpty(elem.ErrorString))
                {
                    // Splitting on both characters and dropping empty entries turns "a\r\n\r\nb"
                    // into two lines, "a" and "b".
                    foreach (string line in elem.ErrorString.Split(new char[] { '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        AddNode(node.Nodes, line, BlankImage);
                    }
                }
                // Warnings count as well as errors.
                count++;
            }
            MemberTree.ExpandAll();
            MemberTree.EndUpdate();
            return count;
        }

        private static string MemberText(DDXmlElement elem)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0} {1} ({2})",
                elem.MemberType, elem.SectionSize, elem.Sds2ID);
        }

        private string MatchText(ElementMatchInfo match)
        {
            // The matched element may have been deleted in the project since the match was made.
            // The id is then shown alone.
            Element element = m_uiDoc.Document.GetElement(match.ElemId);
            if (null == element)
            {
                return match.ElemId.IntegerValue.ToString(CultureInfo.CurrentCulture);
            }
            return string.Format(CultureInfo.CurrentCulture, "{0} {1}",
                match.ElemId.IntegerValue, element.Name);
        }

        /// <summary>
        /// Groups are found by their shown text, so two states with the same text would share one
        /// group.
        /// </summary>
        private TreeNode FindGroup(string groupName)
        {
            foreach (TreeNode node in MemberTree.Nodes)
            {
                if (node.Text == groupName)
                {
                    return node;
                }
            }
            return AddNode(MemberTree.Nodes, groupName, BlankImage);
        }

        private static TreeNode AddNode(TreeNodeCollection nodes, string text, int image)
        {
            TreeNode node = nodes.Add(text);
            // Without this a selected node would show the tree's default, the blank image, instead
            // of its tick.
            node.ImageIndex = image;
            node.SelectedImageIndex = image;
            return node;
        }

        private static void SetTick(TreeNode node, bool ticked)
        {
            node.ImageIndex = ticked ? TickedImage : ClearImage;
            node.SelectedImageIndex = node.ImageIndex;
        }

        private void MemberTree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only the left button toggles ticks.
            if (MouseButtons.Left != e.Button)
            {
                return;
            }
            // Group nodes and change lines carry no tag and ignore clicks.
            if (e.Node.Tag is DDXmlElement)
            {
                SetTick(e.Node, TickedImage != e.Node.ImageIndex);
            }
            else if (e.Node.Tag is ElementMatchInfo)
            {
                // A candidate of a set works like a radio button among its siblings, and picking one
                // ticks its member.
                foreach (TreeNode sibling in e.Node.Parent.Nodes)
                {
                    SetTick(sibling, sibling == e.Node);
                }
                SetTick(e.Node.Parent, true);
            }
        }

        /// <summary>
        /// Selects and shows the Revit element of the chosen node: a candidate's own element, or a
        /// member's first match. New members have none.
        /// </summary>
        private void ZoomButton_Click(object sender, EventArgs e)
        {
            TreeNode node = MemberTree.SelectedNode;
            ElementId id = null;
            // This climbs from a change line to the candidate or member above it. A candidate's
            // own element is found before its member's first match.
            while (null != node && null == id)
            {
                var match = node.Tag as ElementMatchInfo;
                var elem = node.Tag as DDXmlElement;
                if (null != match)
                {
                    id = match.ElemId;
                }
                else if (null != elem && 0 < elem.FoundElementList.Count)
                {
                    id = elem.FoundElementList[0].ElemId;
                }
                node = node.Parent;
            }
            // A member deleted in the project has no element left to show.
            if (null == m_uiDoc || null == id || null == m_uiDoc.Document.GetElement(id))
            {
                return;
            }
            // The element is selected before it is shown.
            m_uiDoc.Selection.SetElementIds(new List<ElementId> { id });
            m_uiDoc.ShowElements(id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (null != components))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            TickImages = new ImageList(components);
            MemberTree = new TreeView();
            MemberOK = new Button();
            MemberCancel = new Button();
            ZoomButton = new Button();
            ImportConnectionsCheck = new CheckBox();
            SuspendLayout();
            // The order sets TickedImage, ClearImage and BlankImage.
            TickImages.ColorDepth = ColorDepth.Depth32Bit;
            TickImages.ImageSize = new Size(16, 16);
            TickImages.Images.Add(RevitRoundtrip.CheckedStateBox);
            TickImages.Images.Add(RevitRoundtrip.ClearStateBox);
            TickImages.Images.Add(RevitRoundtrip.Blank16x16);
            MemberTree.Anchor = ((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
            MemberTree.HideSelection = false;
            MemberTree.ImageList = TickImages;
            MemberTree.ImageIndex = BlankImage;
            MemberTree.SelectedImageIndex = BlankImage;
            MemberTree.Location = new System.Drawing.Point(12, 12);
            MemberTree.Name = "MemberTree";
            MemberTree.Size = new System.Drawing.Size(456, 336);
            MemberTree.TabIndex = 0;
            MemberTree.NodeMouseClick += MemberTree_NodeMouseClick;
            ZoomButton.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            ZoomButton.Image = RevitRoundtrip.ZoomHS;
            ZoomButton.Location = new System.Drawing.Point(12, 354);
            ZoomButton.Name = "ZoomButton";
            ZoomButton.Size = new System.Drawing.Size(75, 23);
            ZoomButton.TabIndex = 1;
            ZoomButton.Text = "Zoom";
            ZoomButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            ZoomButton.UseVisualStyleBackColor = true;
            ZoomButton.Click += ZoomButton_Click;
            ImportConnectionsCheck.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            ImportConnectionsCheck.AutoSize = true;
            ImportConnectionsCheck.Location = new System.Drawing.Point(93, 358);
            ImportConnectionsCheck.Name = "ImportConnections";
            ImportConnectionsCheck.TabIndex = 2;
            ImportConnectionsCheck.Text = RevitRoundtrip.SdsByDormeNex;
            ImportConnectionsCheck.UseVisualStyleBackColor = true;
            ImportConnectionsCheck.Visible = false;
            MemberOK.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            MemberOK.DialogResult = DialogResult.OK;
            MemberOK.Location = new System.Drawing.Point(312, 354);
            MemberOK.Name = "MemberOK";
            MemberOK.Size = new System.Drawing.Size(75, 23);
            MemberOK.TabIndex = 3;
            MemberOK.Text = "OK";
            MemberOK.UseVisualStyleBackColor = true;
            MemberCancel.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            MemberCancel.DialogResult = DialogResult.Cancel;
            MemberCancel.Location = new System.Drawing.Point(393, 354);
            MemberCancel.Name = "MemberCancel";
            MemberCancel.Size = new System.Drawing.Size(75, 23);
            MemberCancel.TabIndex = 4;
            MemberCancel.Text = "Cancel";
            MemberCancel.UseVisualStyleBackColor = true;
            AcceptButton = MemberOK;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = MemberCancel;
            ClientSize = new System.Drawing.Size(480, 389);
            Controls.Add(ImportConnectionsCheck);
            Controls.Add(ZoomButton);
            Controls.Add(MemberCancel);
            Controls.Add(MemberOK);
            Controls.Add(MemberTree);
            MinimizeBox = false;
            Name = "MemberChangeForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "MemberChangeForm";
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Set only by SetupTree. It stays null for the error list, where Zoom is hidden.
        /// </summary>
        private UIDocument m_uiDoc;

        private System.ComponentModel.IContainer components;
        private ImageList TickImages;
        private TreeView MemberTree;
        private Button MemberOK;
        private Button MemberCancel;
        private Button ZoomButton;
        private CheckBox ImportConnectionsCheck;
    }
}
