/*
 * Lets the user pick one material type and a unit system (imperial or metric) for each family set
 * in a caller-supplied list, and optionally locate each family's .rfa file. The constructor builds
 * one table row per set. m_fbs and m_familyRows are kept parallel by index: AddRow appends to
 * both, and the show-all toggle and FormClosing walk them together. Add Families loads chosen .rfa
 * files into a scratch Revit document and appends a set and row for each steel framing or column
 * family that yields candidate types. Closing with OK collapses each selected set's candidates to
 * the single chosen item.
 */
namespace CalreDex {
   using System;
   using System.IO;
   using System.Xml;
   using System.Drawing;
   using System.Windows.Forms;
   using System.Collections.Generic;
   using System.Globalization;
   using Autodesk.Revit.DB;
   using Autodesk.Revit.DB.Structure;
   using Autodesk.Revit.ApplicationServices;

   internal class BaseTypeSelect : System.Windows.Forms.Form {
      /// <summary>
      /// Returns true as soon as any set has more than one candidate base item or no family file
      /// path. An empty list returns false.
      /// </summary>
      internal static bool IsDialogNeeded(List<BasenameFamily.FamilyBaseSet> fbs) {
	   foreach (BasenameFamily.FamilyBaseSet fi in fbs) {
	      if (1 < fi.baseArray.Count || string.IsNullOrEmpty(fi.familyFilename)) {
		 return true;
	      }
	   }
	   return false;
      }
      /// <summary>
      /// The form keeps the caller's list object, so sets added later and choices written back on
      /// close reach the caller. With needFiles a fourth column of file buttons is added and Add
      /// Families is hidden; otherwise Add Families is wired up and carries the application in its
      /// Tag.
      /// </summary>
      internal BaseTypeSelect(Autodesk.Revit.ApplicationServices.Application app, ref List<BasenameFamily.FamilyBaseSet> fbs, bool needFiles) {
	 m_fbs = fbs;
	 m_needFiles = needFiles;
	 m_familyRows = new List<FamilyRow>();
	 InitializeComponent();
	 SuspendLayout();
	 // Row 0 holds the headers, so AddRow starts appending family rows at row 1.
	 BaseTypeTable.RowCount = 1;
	 BaseTypeTable.ColumnCount = m_needFiles ? 4 : 3;
	 FamilyNameLabel = new Label();
	 FamilyNameLabel.Text = RevitRoundtrip.FamilyName;
	 FamilyNameLabel.TextAlign = ContentAlignment.MiddleCenter;
	 FamilyNameLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	 BaseTypeTable.Controls.Add(FamilyNameLabel, 0, 0);
	 MtrlTypeLabel = new Label();
	 MtrlTypeLabel.Text = RevitRoundtrip.MtrlType;
	 MtrlTypeLabel.TextAlign = ContentAlignment.MiddleCenter;
	 MtrlTypeLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	 BaseTypeTable.Controls.Add(MtrlTypeLabel, 1, 0);
	 UnitLabel = new Label();
	 UnitLabel.Text = RevitRoundtrip.Units;
	 UnitLabel.TextAlign = ContentAlignment.MiddleCenter;
	 UnitLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	 BaseTypeTable.Controls.Add(UnitLabel, 2, 0);
	 if (m_needFiles) {
	    FamilyFileLabel = new Label();
	    FamilyFileLabel.Text = RevitRoundtrip.FamilyFile;
	    FamilyFileLabel.TextAlign = ContentAlignment.MiddleCenter;
	    FamilyFileLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	    BaseTypeTable.Controls.Add(FamilyFileLabel, 3, 0);
	 }
	 foreach (BasenameFamily.FamilyBaseSet bItem in m_fbs) {
	    AddRow(bItem);
	 }
	 ResizeTableColumns();
	 if (m_needFiles) {
	    AddFamilies.Hide();
	    BaseTypeApply.Text = RevitRoundtrip.Export;
	    Text = RevitRoundtrip.VerifyFamilyMaterialType;
	 } else {
	    AddFamilies.Click += BaseTypeTable_AddFamiliesClick;
	    AddFamilies.Tag = app;
	    Text = RevitRoundtrip.MapFamilytoMaterialType;
	 }
	 ShowAllMtrlType.Text = RevitRoundtrip.ShowAllMtrlTypes;
	 ShowAllMtrlType.CheckStateChanged += BaseTypeTable_ShowAllMtrlTypesCheck;
	 FormClosing += BaseTypeTable_FormClosing;
	 ResumeLayout(false);
	 // This runs inside the constructor, before the form is shown, so with an empty list the file
	 // picker appears first.
	 if (0 == fbs.Count) {
	    AddFamilySet(app);
	 }
      }

      /// <summary>
      /// Rebuilds the type combo's items and keeps the current choice by matching names. On the
      /// first fill nothing is selected yet, so the set's first candidate is used, which requires a
      /// non-empty baseArray. The unit choice is read before clearing and reapplied on a match.
      /// Example: a row shows B from candidates {A, B}; checking show-all lists every known type,
      /// and B is reselected at its new index. If no item matches, the combo is left with no
      /// selection.
      /// </summary>
      private void SetMtrlTypeEntries(FamilyRow familyRow, BasenameFamily.FamilyBaseSet bItem) {
	 var baseItem = familyRow.BaseCombo.SelectedItem as BasenameFamily.BasenameItem;
	 bool metric = (1 == familyRow.BaseUnitCombo.SelectedIndex);
	 if (null == baseItem) {
	    baseItem = bItem.baseArray[0].baseItem;
	 }
	 familyRow.BaseCombo.Items.Clear();
	 int index = 0;
	 if (CheckState.Unchecked == ShowAllMtrlType.CheckState) {
	    foreach (var item in bItem.baseArray) {
	       familyRow.BaseCombo.Items.Add(item.baseItem);
	       if (item.baseItem.Name == baseItem.Name) {
		  familyRow.BaseCombo.SelectedIndex = index;
		  familyRow.BaseUnitCombo.SelectedIndex = metric ? 1 : 0;
	       }
	       index++;
	    }
	 } else {
	    foreach (var item in BasenameFamily.s_BasenameSet) {
	       familyRow.BaseCombo.Items.Add(item);
	       if (item.Name == baseItem.Name) {
		  familyRow.BaseCombo.SelectedIndex = index;
		  familyRow.BaseUnitCombo.SelectedIndex = metric ? 1 : 0;
	       }
	       index++;
	    }
	 }
      }
      /// <summary>
      /// Fills the next free row: name label in column 0, type combo in column 1, unit combo in
      /// column 2, and in file mode the file button in column 3. The initial unit index comes from
      /// the first candidate's Metric flag (1 metric, 0 imperial), so baseArray must not be empty.
      /// </summary>
      private void AddRow(BasenameFamily.FamilyBaseSet bItem) {
	 var row = BaseTypeTable.RowCount;
	 FamilyRow familyRow = new FamilyRow();
	 familyRow.BaseLabel.Text = bItem.familyName;
	 BaseTypeTable.Controls.Add(familyRow.BaseLabel, 0, row);
	 var metric = bItem.baseArray[0].baseItem.Metric;
	 familyRow.BaseUnitCombo.Items.Add(RevitRoundtrip.Imperial);
	 familyRow.BaseUnitCombo.Items.Add(RevitRoundtrip.Metric);
	 familyRow.BaseUnitCombo.SelectedIndex = metric ? 1 : 0;
	 BaseTypeTable.Controls.Add(familyRow.BaseUnitCombo, 2, row);
	 // BasenameFamily.FamilyBaseSet bItem is passed by reference
	 SetMtrlTypeEntries(familyRow, bItem);
	 BaseTypeTable.Controls.Add(familyRow.BaseCombo, 1, row);
	 if (m_needFiles) {
	    BaseTypeTable.Controls.Add(familyRow.BaseButton, 3, row);
	    // The button stays active only while no file is known. Its Tag holds the set so the click
	    // handler can update it.
	    familyRow.BaseButton.Enabled = string.IsNullOrEmpty(bItem.familyFilename);
	    familyRow.BaseButton.Click += BaseTypeTable_ButtonClick;
	    familyRow.BaseButton.Tag = bItem;
	 }
	 m_familyRows.Add(familyRow);
	 BaseTypeTable.RowCount = row + 1;
      }
      /// <summary>
      /// Sets columns 0–2 to absolute widths: the widest family name, the widest type text over all
      /// combos, and the widest unit string. Each gets twice the table's Left offset as padding.
      /// Example: widest name 120 px with Left 12 gives 144. With no rows the styles are left
      /// unchanged.
      /// </summary>
      private void ResizeTableColumns() {
	 if (0 == m_familyRows.Count) {
	    return;
	 }
	 SizeF szBF = new SizeF();
	 SizeF szBU = new SizeF();
	 SizeF szBL = new SizeF();
	 SizeF szCB = new SizeF();
	 foreach (FamilyRow familyRow in m_familyRows) {
	    using (Graphics graphics = familyRow.BaseLabel.CreateGraphics()) {
	       graphics.PageUnit = GraphicsUnit.Pixel;
	       SizeF sizeX = graphics.MeasureString(familyRow.BaseLabel.Text, familyRow.BaseLabel.Font);
	       if (szBL.Width < sizeX.Width) {
		  szBL.Width = sizeX.Width;
	       }
	    }
	    using (Graphics graphics = familyRow.BaseCombo.CreateGraphics()) {
	       graphics.PageUnit = GraphicsUnit.Pixel;
	       foreach (Object item in familyRow.BaseCombo.Items) {
		  var bItem = item as BasenameFamily.BasenameItem;
		  if (null != bItem) {
		     SizeF sizeX = graphics.MeasureString(bItem.ToString(), familyRow.BaseCombo.Font);
		     if (szCB.Width < sizeX.Width) {
			szCB.Width = sizeX.Width;
		     }
		  }
	       }
	    }
	    // The unit strings are the same for every row, so they are measured only on the first
	    // pass; after that the width is non-zero and IsEmpty is false.
	    if (szBU.IsEmpty) {
	       using (Graphics graphics = familyRow.BaseUnitCombo.CreateGraphics()) {
		  graphics.PageUnit = GraphicsUnit.Pixel;
		  SizeF sizeX = graphics.MeasureString(RevitRoundtrip.Units, familyRow.BaseUnitCombo.Font);
		  if (szBU.Width < sizeX.Width) {
		     szBU.Width = sizeX.Width;
		  }
		  sizeX = graphics.MeasureString(RevitRoundtrip.Imperial, familyRow.BaseUnitCombo.Font);
		  if (szBU.Width < sizeX.Width) {
		     szBU.Width = sizeX.Width;
		  }
		  sizeX = graphics.MeasureString(RevitRoundtrip.Metric, familyRow.BaseUnitCombo.Font);
		  if (szBU.Width < sizeX.Width) {
		     szBU.Width = sizeX.Width;
		  }
	       }
	    }
	    if (m_needFiles && szBF.IsEmpty) {
	       using (Graphics graphics = familyRow.BaseButton.CreateGraphics()) {
		  graphics.PageUnit = GraphicsUnit.Pixel;
		  szBF = graphics.MeasureString(RevitRoundtrip.FamilyLocation_, familyRow.BaseButton.Font);
	       }
	    }
	 }
	 BaseTypeTable.ColumnStyles[0].SizeType = SizeType.Absolute;
	 BaseTypeTable.ColumnStyles[0].Width = szBL.Width + BaseTypeTable.Left * 2;
	 BaseTypeTable.ColumnStyles[1].SizeType = SizeType.Absolute;
	 BaseTypeTable.ColumnStyles[1].Width = szCB.Width + BaseTypeTable.Left * 2;
	 BaseTypeTable.ColumnStyles[2].SizeType = SizeType.Absolute;
	 BaseTypeTable.ColumnStyles[2].Width = szBU.Width + BaseTypeTable.Left * 2;
      }
      /// <summary>
      /// The file filter only accepts the row's own family name with .rfa. After a pick, every row
      /// whose family name has a matching .rfa in the same folder also gets its path filled in and
      /// its button disabled. So locating one file can resolve the other rows too.
      /// </summary>
      private void BaseTypeTable_ButtonClick(object sender, EventArgs e) {
	 var button = sender as Button;
	 if (null == button) {
	    return;
	 }
	 var fbs = button.Tag as BasenameFamily.FamilyBaseSet;
	 if (null == fbs) {
	    return;
	 }
	 using (OpenFileDialog dialog = new OpenFileDialog()) {
	    dialog.Filter = string.Format("Family Files (*.rfa)|{0}.rfa", fbs.familyName);
	    dialog.FilterIndex = 1;
	    if (dialog.ShowDialog() == DialogResult.OK) {
	       fbs.familyFilename = dialog.FileName;
	       button.Enabled = false;
	       var dir = System.IO.Path.GetDirectoryName(fbs.familyFilename);
	       foreach (FamilyRow familyRow in m_familyRows) {
		  var fb = familyRow.BaseButton.Tag as BasenameFamily.FamilyBaseSet;
		  if (null != fb) {
		     var fp = System.IO.Path.Combine(dir, fb.familyName);
		     fp = System.IO.Path.ChangeExtension(fp, "rfa");
		     if (System.IO.File.Exists(fp)) {
			fb.familyFilename = fp;
			familyRow.BaseButton.Enabled = false;
		     }
		  }
	       }
	    }
	 }
      }
      /// <summary>
      /// Only an OK result writes back, so Cancel leaves every set untouched. Each set whose row
      /// has a selection gets its candidates replaced by exactly one item built from the chosen
      /// type and unit. Rows with no selection keep their candidate list.
      /// </summary>
      private void BaseTypeTable_FormClosing(object sender, FormClosingEventArgs e) {
	 if (DialogResult.OK == DialogResult) {
	    int index = 0;
	    foreach (var item in m_fbs) {
	       var baseItem = m_familyRows[index].BaseCombo.SelectedItem as BasenameFamily.BasenameItem;
	       if (null != baseItem) {
		  // The column flag has to be read before Clear discards the old entries. An empty array
		  // counts as not column-based.
		  bool columnBased = 0 < item.baseArray.Count && item.baseArray[0].Column;
		  item.baseArray.Clear();
		  var localItem = new BasenameFamily.BasenameItem(baseItem.Name, baseItem.i18nName, (1 == m_familyRows[index].BaseUnitCombo.SelectedIndex));
		  item.baseArray.Add(new BasenameFamily.BaseItem(localItem, string.Empty, columnBased));
	       }
	       index++;
	    }
	 }
      }
      /// <summary>
      /// The application comes from the Tag set in the constructor.
      /// </summary>
      private void BaseTypeTable_AddFamiliesClick(object sender, EventArgs e) {
	 var button = sender as Button;
	 if (null == button) {
	    return;
	 }
	 var app = button.Tag as Autodesk.Revit.ApplicationServices.Application;
	 AddFamilySet(app);
      }
      /// <summary>
      /// Returns every selected path, or null when the dialog is cancelled.
      /// </summary>
      private string[] PromptForFamilySets() {
	 using (OpenFileDialog dialog = new OpenFileDialog()) {
	    dialog.Filter = "Family Files (*.rfa)|*.rfa";
	    dialog.FilterIndex = 1;
	    dialog.Multiselect = true;
	    if (dialog.ShowDialog() == DialogResult.OK) {
	       return dialog.FileNames;
	    } else {
	       return null;
	    }
	 }
      }
      /// <summary>
      /// Does nothing if the picker is cancelled. Files whose name already matches a set are
      /// skipped without loading. Each remaining file is loaded in its own transaction into a
      /// scratch document. A set is appended to m_fbs together with a row, keeping both lists
      /// parallel, and only when candidates were found.
      /// </summary>
      private void AddFamilySet(Autodesk.Revit.ApplicationServices.Application app) {
	 string[] files = PromptForFamilySets();
	 if (null == files) {
	    return;
	 }
	 BaseTypeTable.SuspendLayout();
	 using (Document doc = RevitSentry.CreateLocalDocument(app)) {
	    int index = 1;
	    var progress = new ProgressForm(files.Length);
	    progress.ShowModeless();
	    Family family = null;
	    foreach (var file in files) {
	       var fileName = System.IO.Path.GetFileNameWithoutExtension(file);
	       progress.Label = string.Format(CultureInfo.CurrentCulture, RevitRoundtrip.ScanningFamily, fileName);
	       // When UpdateCount returns true, the remaining files are skipped.
	       if (progress.UpdateCount(index++)) {
		  break;
	       }
	       var match = new BasenameFamily.FamilyBaseSet.Match(fileName);
	       var fbs = m_fbs.Find(match.Test);
	       if (null == fbs) {
		  using (Transaction transaction = new Transaction(doc, fileName)) {
		     if (TransactionStatus.Started == transaction.Start()) {
			// The previous file's family is deleted first, so the scratch document holds at most
			// one loaded family at a time.
			if (null != family) {
			   doc.Delete(family.Id);
			   family = null;
			}
			doc.LoadFamily(file, new IgnoreFamilyLoadWarning(), out family);
			transaction.Commit();
		     } else {
			// If the transaction cannot start, the file is skipped.
			continue;
		     }
		  }
		  if (null != family) {
		     if (StructuralMaterialType.Steel == family.StructuralMaterialType) {
			// Only steel families count, and only in one of two categories; the column category
			// marks the family as column-based, and it is stored with each base item.
			bool isColumnBased = ((int)BuiltInCategory.OST_StructuralColumns == family.FamilyCategory.Id.IntegerValue);
			if (isColumnBased || (int)BuiltInCategory.OST_StructuralFraming == family.FamilyCategory.Id.IntegerValue) {
			   var typeIds = family.GetFamilySymbolIds();
			   if (0 < typeIds.Count) {
			      // The match is repeated with the name of the loaded family, which can differ
			      // from the file name.
			      match = new BasenameFamily.FamilyBaseSet.Match(family.Name);
			      fbs = m_fbs.Find(match.Test);
			      if (null == fbs) {
				 fbs = new BasenameFamily.FamilyBaseSet();
				 fbs.familyName = family.Name;
				 fbs.familyFilename = file;
				 string fullName = null;
				 XmlNode Part = null;
				 try {
				    // The part data is written to the temp folder as the file's base name with
				    // .xml, after removing any existing file of that name.
				    fullName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(file));
				    fullName = System.IO.Path.ChangeExtension(fullName, "xml");
				    if (System.IO.File.Exists(fullName)) {
				       System.IO.File.Delete(fullName);
				    }
				    app.ExtractPartAtomFromFamilyFile(file, fullName);
				    XmlDocument xml = new XmlDocument();
				    using (FileStream fs = new FileStream(fullName, FileMode.Open)) {
				       using (XmlReader rdr = XmlReader.Create(fs)) {
					  xml.Load(rdr);
				       }
				    }
				    // Walks the second top-level node, then its family and part children. Any
				    // failure on the way is swallowed and leaves Part null.
				    XmlNode Document = xml.FirstChild.NextSibling;
				    XmlNode Content = Document["A:family"];
				    if (null != Content) {
				       Part = Content["A:part"];
				    }
				 } catch (System.Exception) {
				 }
				 // Only the family's first type is used to derive the candidate material types.
				 var it = typeIds.GetEnumerator();
				 it.MoveNext();
				 var baseArray = BasenameFamily.GetBaseMtrlSet(doc.GetElement(it.Current) as FamilySymbol, Part);
				 if (baseArray.Count > 0) {
				    foreach (var item in baseArray) {
				       fbs.baseArray.Add(new BasenameFamily.BaseItem(item, string.Empty, isColumnBased));
				    }
				    if (!string.IsNullOrEmpty(fullName) && System.IO.File.Exists(fullName)) {
				       System.IO.File.Delete(fullName);
				    }
				    m_fbs.Add(fbs);
				    AddRow(fbs);
				 }
			      }
			   }
			}
		     }
		  }
	       }
	    }
	    // The scratch document is closed without saving before the new rows are sized.
	    progress.Hide();
	    doc.Close(false);
	 }
	 ResizeTableColumns();
	 BaseTypeTable.ResumeLayout(true);
      }
      /// <summary>
      /// Rebuilds every row's type list for the new checkbox state, then re-sizes the columns
      /// because item widths change.
      /// </summary>
      private void BaseTypeTable_ShowAllMtrlTypesCheck(object sender, EventArgs e) {
	 var cb = sender as CheckBox;
	 if (null == cb) {
	    return;
	 }
	 BaseTypeTable.SuspendLayout();
	 int index = 0;
	 foreach (var item in m_fbs) {
	    // m_familyRows and m_fbs are walked by the same index, so both lists must stay the same
	    // length and in the same order.
	    SetMtrlTypeEntries(m_familyRows[index], item);
	    index++;
	 }
	 ResizeTableColumns();
	 BaseTypeTable.ResumeLayout(true);
      }

      private void BaseTypeTable_Paint(object sender, PaintEventArgs e) {
      }
      protected override void Dispose(bool disposing) {
	 if (disposing && (null != components)) {
	    components.Dispose();
	 }
	 base.Dispose(disposing);
      }

      /// <summary>
      /// Four column styles are always created, so the constructor can set widths on columns 0–2 in
      /// either mode. Apply and Cancel carry OK and Cancel results, which decide whether
      /// FormClosing writes back. Enter and Escape trigger them through AcceptButton and
      /// CancelButton.
      /// </summary>
      private void InitializeComponent() {
	 BaseTypeTable = new TableLayoutPanel();
	 BaseTypeApply = new Button();
	 BaseTypeCancel = new Button();
	 AddFamilies = new Button();
	 ShowAllMtrlType = new CheckBox();
	 SuspendLayout();
	 BaseTypeTable.Anchor = ((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
	 BaseTypeTable.AutoScroll = true;
	 BaseTypeTable.CellBorderStyle = TableLayoutPanelCellBorderStyle.Outset;
	 BaseTypeTable.ColumnCount = 4;
	 BaseTypeTable.ColumnStyles.Add(new ColumnStyle());
	 BaseTypeTable.ColumnStyles.Add(new ColumnStyle());
	 BaseTypeTable.ColumnStyles.Add(new ColumnStyle());
	 BaseTypeTable.ColumnStyles.Add(new ColumnStyle());
	 BaseTypeTable.Location = new System.Drawing.Point(12, 12);
	 BaseTypeTable.Name = "BaseTypeTable";
	 BaseTypeTable.RowCount = 1;
	 BaseTypeTable.RowStyles.Add(new RowStyle());
	 BaseTypeTable.Size = new System.Drawing.Size(587, 266);
	 BaseTypeTable.TabIndex = 0;
	 BaseTypeTable.Paint += BaseTypeTable_Paint;
	 BaseTypeApply.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
	 BaseTypeApply.DialogResult = DialogResult.OK;
	 BaseTypeApply.Location = new System.Drawing.Point(443, 284);
	 BaseTypeApply.Name = "BaseTypeApply";
	 BaseTypeApply.Size = new System.Drawing.Size(75, 23);
	 BaseTypeApply.TabIndex = 1;
	 BaseTypeApply.Text = "Save";
	 BaseTypeApply.UseVisualStyleBackColor = true;
	 BaseTypeCancel.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
	 BaseTypeCancel.DialogResult = DialogResult.Cancel;
	 BaseTypeCancel.Location = new System.Drawing.Point(524, 284);
	 BaseTypeCancel.Name = "BaseTypeCancel";
	 BaseTypeCancel.Size = new System.Drawing.Size(75, 23);
	 BaseTypeCancel.TabIndex = 2;
	 BaseTypeCancel.Text = "Cancel";
	 BaseTypeCancel.UseVisualStyleBackColor = true;
	 AddFamilies.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
	 AddFamilies.Location = new System.Drawing.Point(12, 284);
	 AddFamilies.Name = "AddFamilies";
	 AddFamilies.Size = new System.Drawing.Size(88, 23);
	 AddFamilies.TabIndex = 3;
	 AddFamilies.Text = "Add Families...";
	 AddFamilies.UseVisualStyleBackColor = true;
	 ShowAllMtrlType.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
	 ShowAllMtrlType.AutoSize = true;
	 ShowAllMtrlType.Location = new System.Drawing.Point(106, 288);
	 ShowAllMtrlType.Name = "ShowAllMtrlType";
	 ShowAllMtrlType.Size = new System.Drawing.Size(133, 17);
	 ShowAllMtrlType.TabIndex = 4;
	 ShowAllMtrlType.Text = "Show all material types";
	 ShowAllMtrlType.UseVisualStyleBackColor = true;
	 AcceptButton = BaseTypeApply;
	 AutoScaleDimensions = new SizeF(6F, 13F);
	 AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
	 AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
	 CancelButton = BaseTypeCancel;
	 ClientSize = new System.Drawing.Size(611, 319);
	 Controls.Add(ShowAllMtrlType);
	 Controls.Add(AddFamilies);
	 Controls.Add(BaseTypeCancel);
	 Controls.Add(BaseTypeApply);
	 Controls.Add(BaseTypeTable);
	 Name = "BaseTypeSelect";
	 Text = "BaseTypeSelect";
	 ResumeLayout(false);
	 PerformLayout();
      }

      /// <summary>
      /// Groups one table row's four controls. The file button is created even when file mode does
      /// not place it in the table.
      /// </summary>
      internal class FamilyRow : IDisposable {
	 internal FamilyRow() {
	    BaseLabel = new Label();
	    BaseLabel.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	    BaseLabel.TextAlign = ContentAlignment.MiddleLeft;
	    BaseCombo = new ComboBox();
	    BaseCombo.DropDownStyle = ComboBoxStyle.DropDownList;
	    BaseCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
	    BaseCombo.AutoCompleteMode = AutoCompleteMode.Suggest;
	    BaseCombo.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	    BaseButton = new Button();
	    BaseButton.Text = RevitRoundtrip.FamilyLocation_;
	    BaseButton.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	    BaseUnitCombo = new ComboBox();
	    BaseUnitCombo.DropDownStyle = ComboBoxStyle.DropDownList;
	    BaseUnitCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
	    BaseUnitCombo.AutoCompleteMode = AutoCompleteMode.None;
	    BaseUnitCombo.Anchor = (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
	 }
	 internal Label BaseLabel;
	 internal ComboBox BaseCombo;
	 internal Button BaseButton;
	 internal ComboBox BaseUnitCombo;
	 public void Dispose() {
	    BaseLabel.Dispose();
	    BaseCombo.Dispose();
	    BaseButton.Dispose();
	    BaseUnitCombo.Dispose();
	 }
      }

      /// <summary>
      /// Parallel to m_fbs: entry i is the row for set i.
      /// </summary>
      private List<FamilyRow> m_familyRows;

      private Label FamilyNameLabel;
      private Label MtrlTypeLabel;
      private Label FamilyFileLabel;
      private Label UnitLabel;
      private List<BasenameFamily.FamilyBaseSet> m_fbs;
      /// <summary>
      /// Chooses file mode: a fourth column of file buttons, an Export caption, and a hidden Add
      /// Families button.
      /// </summary>
      private bool m_needFiles;

      private System.ComponentModel.IContainer components;
      private TableLayoutPanel BaseTypeTable;
      private Button BaseTypeApply;
      private Button BaseTypeCancel;
      private Button AddFamilies;
      private CheckBox ShowAllMtrlType;
   }
}
