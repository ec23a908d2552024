// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        // stand-in only: Revit builds this when it runs a command; the host makes it here.
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
            JournalData = new Dictionary<string, string>();
        }

        public UIApplication Application { get; set; }

        public IDictionary<string, string> JournalData { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application revitApp)
        {
            Application = revitApp ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("revitApp");
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument => Application.m_activeDocument != null ? new UIDocument(Application.m_activeDocument) : null;

        // Opens a project in the user interface: it gets an active view and becomes the active document.
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            return new UIDocument(Application.OpenDocument(fileName, true));
        }

        // stand-in only: what the user's New > Project does: an empty project with an active view
        // that becomes the active document (DocumentCreated is raised once it has its view).
        public UIDocument NewProjectAndActivate()
        {
            Document doc = Document.NewProject(Application, "Project");
            doc.m_title = "Project" + (Application.m_documents.Count + 1);
            doc.m_activeView = new Autodesk.Revit.DB.View(doc, "Level 1");
            Application.AddDocument(doc);
            Application.m_activeDocument = doc;
            Application.RaiseDocumentCreated(doc);
            return new UIDocument(doc);
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
        }

        public Document Document { get; }

        public Autodesk.Revit.UI.Selection.Selection Selection => new Autodesk.Revit.UI.Selection.Selection(Document);

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });

        /// <summary>
        /// This stub only checks the ids and records them on the document; Revit's ShowElements
        /// also zooms and centres a view on the elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => Document.GetElement(id) == null))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element is not in the document.", "elementIds");
            }
            Document.m_shownElements = elementIds.ToList();
        }
    }

    public class UIControlledApplication
    {
        internal readonly Dictionary<string, List<RibbonPanel>> m_tabs = new Dictionary<string, List<RibbonPanel>>();

        // stand-in only: Revit passes this to IExternalApplication.OnStartup; the host makes it
        // from the Application and the add-in's id (its .addin manifest AddInId).
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.Application application, AddInId activeAddInId)
        {
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(application);
            ActiveAddInId = activeAddInId;
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public AddInId ActiveAddInId { get; }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("tabName");
            }
            if (m_tabs.ContainsKey(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " already exists.", "tabName");
            }
            m_tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!m_tabs.ContainsKey(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " does not exist.", "tabName");
            }
            return AddPanel(tabName, panelName);
        }

        private RibbonPanel AddPanel(string tabName, string panelName)
        {
            if (!m_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
            {
                panels = new List<RibbonPanel>();
                m_tabs[tabName] = panels;
            }
            if (panels.Any(p => p.Name == panelName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Panel " + panelName + " already exists on tab " + tabName + ".", "panelName");
            }
            RibbonPanel panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!m_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " does not exist.", "tabName");
            }
            return panels.ToList();
        }
    }

    public enum RibbonItemType
    {
        PushButton = 0,
        PulldownButton = 1,
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(RibbonItemData data, RibbonItemType type)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            ItemType = type;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public RibbonItemType ItemType { get; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data, RibbonItemType type) : base(data, type)
        {
            ItemText = data.Text;
            Image = data.Image;
            LargeImage = data.LargeImage;
        }

        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data, RibbonItemType.PushButton)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> m_items = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data) : base(data, RibbonItemType.PulldownButton) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (m_items.Any(b => b.Name == buttonData.Name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("A button named " + buttonData.Name + " already exists.", "buttonData");
            }
            PushButton button = new PushButton(buttonData);
            m_items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => m_items.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> m_items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
            Title = name;
        }

        public string Name { get; set; }
        public string Title { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
            }
            if (m_items.Any(i => i.Name == itemData.Name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + itemData.Name + " already exists.", "itemData");
            }
            RibbonItem item;
            if (itemData is PushButtonData push)
            {
                item = new PushButton(push);
            }
            else if (itemData is PulldownButtonData pulldown)
            {
                item = new PulldownButton(pulldown);
            }
            else
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in supports push and pulldown buttons only.", "itemData");
            }
            m_items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => m_items.ToList();
    }

    // Shown as a WinForms message box; the button pressed is mapped back to a TaskDialogResult.
    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return Show(title, mainInstruction, TaskDialogCommonButtons.None);
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
        }

        public TaskDialogResult Show()
        {
            TaskDialogCommonButtons b = CommonButtons;
            bool has(TaskDialogCommonButtons x) => (b & x) != 0;
            MessageBoxButtons buttons;
            List<TaskDialogResult> order;
            if (has(TaskDialogCommonButtons.Yes) && has(TaskDialogCommonButtons.No))
            {
                buttons = has(TaskDialogCommonButtons.Cancel) ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo;
                order = new List<TaskDialogResult> { TaskDialogResult.Yes, TaskDialogResult.No, TaskDialogResult.Cancel };
            }
            else if (has(TaskDialogCommonButtons.Retry) && has(TaskDialogCommonButtons.Cancel))
            {
                buttons = MessageBoxButtons.RetryCancel;
                order = new List<TaskDialogResult> { TaskDialogResult.Retry, TaskDialogResult.Cancel };
            }
            else if (has(TaskDialogCommonButtons.Ok) && has(TaskDialogCommonButtons.Cancel))
            {
                buttons = MessageBoxButtons.OKCancel;
                order = new List<TaskDialogResult> { TaskDialogResult.Ok, TaskDialogResult.Cancel };
            }
            else
            {
                // Any other mix of buttons, such as Yes alone or Ok with Retry, falls back to a
                // single OK button here, while Revit's task dialog shows each requested common
                // button.
                buttons = MessageBoxButtons.OK;
                order = new List<TaskDialogResult> { TaskDialogResult.Ok };
            }
            int defaultIndex = Math.Max(0, order.IndexOf(DefaultButton));
            MessageBoxDefaultButton defaultButton = defaultIndex == 2 ? MessageBoxDefaultButton.Button3
                                                  : defaultIndex == 1 ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
            // Revit shows the main instruction as a heading above the content; this stub joins the
            // two into one message text with a blank line between them.
            string text = string.IsNullOrEmpty(MainContent) ? MainInstruction : MainInstruction + Environment.NewLine + Environment.NewLine + MainContent;
            DialogResult result = MessageBox.Show(text ?? string.Empty, Title ?? string.Empty, buttons, MessageBoxIcon.None, defaultButton);
            switch (result)
            {
                case DialogResult.Yes: return TaskDialogResult.Yes;
                case DialogResult.No: return TaskDialogResult.No;
                case DialogResult.Retry: return TaskDialogResult.Retry;
                case DialogResult.Cancel: return TaskDialogResult.Cancel;
                case DialogResult.OK:
                    if (has(TaskDialogCommonButtons.Ok))
                    {
                        return TaskDialogResult.Ok;
                    }
                    // When the lone OK button stands in for other buttons, pressing it gives
                    // Cancel if Cancel was requested and Close otherwise; for example,
                    // CommonButtons of Yes alone returns Close here, where Revit would return Yes.
                    return has(TaskDialogCommonButtons.Cancel) ? TaskDialogResult.Cancel : TaskDialogResult.Close;
                default: return TaskDialogResult.Cancel;
            }
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document m_doc;

        internal Selection(Document doc)
        {
            m_doc = doc;
        }

        public ICollection<ElementId> GetElementIds() => m_doc.m_selection.Where(id => m_doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            m_doc.m_selection = elementIds.ToList();
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
    }
}
