using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.UI;
using Xunit;

namespace CalreDex.Tests
{
    /// <summary>
    /// What a person does in the tests again and again: export into the scratch folder, and take
    /// the detailing program's answer to an export back in.
    /// </summary>
    internal static class Steps
    {
        /// <summary>
        /// The export's family check: picks the family file of the first row (the sample's other
        /// family file sits in the same folder, so its row fills too) and presses Export. The
        /// clicks are posted, as the file dialog they open is modal.
        /// </summary>
        internal static void AnswerFamilyCheck(RevitSession s)
        {
            Dialogs.Answer(f =>
            {
                if (!(f is BaseTypeSelect))
                {
                    return false;
                }
                Button location = Dialogs.AllControls(f).OfType<Button>().First(b => b.Text == RevitRoundtrip.FamilyLocation_ && b.Enabled);
                f.BeginInvoke((Action)(() =>
                {
                    location.PerformClick();
                    Dialogs.Click(f, RevitRoundtrip.Export);
                }));
                return true;
            });
            Dialogs.ChooseFile(s.PathOf("Families/W-Wide Flange.rfa"));
        }

        /// <summary>
        /// Clicks an export button and saves the file; a message shown instead of the save dialog
        /// (such as "the document is current") is closed, so the test fails on the result rather
        /// than waiting.
        /// </summary>
        internal static XmlDocument Export(RevitSession s, string button, string fileName, bool familyCheck = false)
        {
            if (familyCheck)
            {
                AnswerFamilyCheck(s);
            }
            Dialogs.Answer(f =>
            {
                ComboBox name = Dialogs.AllControls(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (name == null)
                {
                    return Dialogs.Click(f, "OK");
                }
                name.Text = s.PathOf(fileName);
                return Dialogs.Click(f, "Save");
            });
            Assert.Equal(Result.Succeeded, s.Host.Click(button));
            Assert.Equal(0, Dialogs.Pending);
            return TransferFiles.ReadExport(s.PathOf(fileName));
        }

        /// <summary>
        /// The detailing program takes the export in and sends it back; the import acknowledges it.
        /// A project not yet linked to a job is linked to the file's; a message such as "the
        /// document is current" would mean the file was not taken in.
        /// </summary>
        internal static void Acknowledge(RevitSession s, XmlDocument export, uint sds2Sequence = 1, bool linkJob = true, string job = "J1")
        {
            string path = s.PathOf("back" + sds2Sequence + ".xml");
            TransferFiles.TurnRound(export, sds2Sequence, job).Save(path);
            Dialogs.Reset();
            Dialogs.ChooseFile(path);
            if (linkJob)
            {
                Dialogs.Press("Yes");
            }
            Dialogs.Press("OK");
            Assert.Equal(Result.Succeeded, s.Host.Click("ImportAllToSDS2"));
            Assert.Equal(1, Dialogs.Pending);
            Dialogs.Reset();
        }
    }
}
