/*
 * Tests the Setup Materials dialog, which maps each steel family of the active project to a
 * material type and units. An answer picks values in the family's row of the dialog's table and
 * presses Save. The tests then read the saved choice back through RevitSentry.BasenameFamilyMap
 * and, in one case, through an export that writes it. The second test starts a new project, so the
 * dialog first asks for family files and builds its rows from those.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace CalreDex.Tests
{
    /// <summary>
    /// Setup Materials: the family to material type mapping of the active project.
    /// </summary>
    public class MaterialSetupTests
    {
        // The material type and unit combos of a family's row.
        private static ComboBox[] RowCombos(Form f, string family)
        {
            TableLayoutPanel table = Dialogs.AllControls(f).OfType<TableLayoutPanel>().Single();
            // The row is found through the label whose text is the family name; a missing or
            // duplicated label makes Single throw.
            int row = table.GetRow(table.Controls.OfType<Label>().Single(l => l.Text == family));
            ComboBox[] combos = table.Controls.OfType<ComboBox>().Where(c => table.GetRow(c) == row).ToArray();
            // The material type combo lists BasenameItem objects and the units combo lists
            // strings; each needs a first item, or Items[0] throws.
            return new[] { combos.Single(c => c.Items[0] is BasenameFamily.BasenameItem), combos.Single(c => c.Items[0] is string) };
        }

        [Fact]
        public void SetupMaterialsKeepsTheChosenMaterialType()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                Dialogs.Answer(f =>
                {
                    if (!(f is BaseTypeSelect))
                    {
                        return false;
                    }
                    ComboBox[] combos = RowCombos(f, "W-Wide Flange");
                    combos[0].SelectedItem = combos[0].Items.Cast<BasenameFamily.BasenameItem>().Single(i => i.Name == "Welded Wide Flange");
                    combos[1].SelectedIndex = 1; // Metric
                    return Dialogs.Click(f, "Save");
                });
                Assert.Equal(Result.Succeeded, s.Host.Click("SetupMtrlMapping"));
                // Zero pending means the queued answer was used.
                Assert.Equal(0, Dialogs.Pending);

                var beamType = (FamilySymbol)s.Document.GetElement(new ElementId(1007));
                BasenameFamily.BaseItem chosen = RevitSentry.BasenameFamilyMap.GetBaseMaterialName(s.Document, beamType);
                Assert.Equal("Welded Wide Flange", chosen.baseItem.Name);
                Assert.True(chosen.baseItem.Metric);
                // The map notes the type as a beam, not a column.
                Assert.False(chosen.Column);
                var columnType = (FamilySymbol)s.Document.GetElement(new ElementId(1010));
                // The column type keeps "Wide Flange": the choice made for the beam family's row
                // does not reach it.
                Assert.Equal("Wide Flange", RevitSentry.BasenameFamilyMap.GetBaseMaterialName(s.Document, columnType).baseItem.Name);

                // the export's family check shows the choice, and the export writes it
                XmlDocument export = Steps.Export(s, "ExportAllToSDS2", "all.xml", familyCheck: true);
                XmlElement beam = export.SelectNodes("/RevitIntegration/Model/Element").Cast<XmlElement>()
                    .Single(e => e["UniqueID"].InnerText == ExportTests.Uid(s, 1016));
                Assert.Equal("Welded Wide Flange", beam.SelectSingleNode("Member/SectionSize/Type").InnerText);
                Assert.Equal("Metric", beam.SelectSingleNode("Member/SectionSize/Units").InnerText);
            }
        }

        [Fact]
        public void SetupMaterialsScansAFamilyFile()
        {
            using (var s = new RevitSession())
            {
                s.Open();
                s.Host.NewProject();
                string file = s.PathOf("Families/W-Wide Flange.rfa");
                // a steel family of another category (Generic Models) gets no row
                string generic = s.PathOf("Families/Generic.rfa");
                // A copy of the family file with its category and name replaced, so the scan sees
                // a second steel family of another category.
                File.WriteAllText(generic, File.ReadAllText(file).Replace("OST_StructuralFraming", "-2000151").Replace("W-Wide Flange", "Generic"));
                // a project with no steel families asks for family files at once
                Dialogs.ChooseFile("\"" + generic + "\" \"" + file + "\"");
                string row = null;
                string[] families = null;
                Dialogs.Answer(f =>
                {
                    if (!(f is BaseTypeSelect))
                    {
                        return false;
                    }
                    ComboBox[] combos = RowCombos(f, "W-Wide Flange");
                    row = combos[0].Text + " " + combos[1].Text;
                    families = Dialogs.AllControls(f).OfType<TableLayoutPanel>().Single().Controls.OfType<Label>().Select(l => l.Text).ToArray();
                    return Dialogs.Click(f, "Save");
                });
                Assert.Equal(Result.Succeeded, s.Host.Click("SetupMtrlMapping"));
                Assert.Equal(0, Dialogs.Pending);
                // With no choice saved, the new row shows the scanned family's defaults.
                Assert.Equal("WideFlange Imperial", row);
                Assert.DoesNotContain("Generic", families);

                FamilyItem item = RevitSentry.BasenameFamilyMap.GetFamilyItem("Wide Flange", false, false);
                Assert.Equal("W-Wide Flange", item.FamilyName);
                // The map keeps the path of the file the family was scanned from.
                Assert.Equal(file, item.Filename);
            }
        }
    }
}
