// Stand-in for the Revit API (the host program): commands, applications, documents and the ribbon.
// The ribbon only remembers what the add-in puts on it.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
        public View View { get; set; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }

        public IList<RibbonPanel> GetRibbonPanels(string tabName) => Application.Ribbon.GetPanels(tabName);

        /// <summary>Opens a document file and makes it the active one.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
            => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(ApplicationServices.Application application) { ControlledApplication = application; }

        public ApplicationServices.Application ControlledApplication { get; }

        public IntPtr MainWindowHandle { get; set; }

        public void CreateRibbonTab(string tabName) => ControlledApplication.Ribbon.CreateTab(tabName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
            => ControlledApplication.Ribbon.CreatePanel(tabName, panelName);

        public IList<RibbonPanel> GetRibbonPanels(string tabName) => ControlledApplication.Ribbon.GetPanels(tabName);
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        /// <summary>Revit does not switch views while a transaction is open.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (Document.IsModifiable)
                    throw new Exceptions.InvalidOperationException("Cannot change the active view of a modifiable document.");
                Document.ActiveView = value;
            }
        }

        public Selection.Selection Selection { get; }

        /// <summary>
        /// Only the active view is listed in this stub, unlike Revit, which returns every open view
        /// window of the document.
        /// </summary>
        public IList<UIView> GetOpenUIViews()
            => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) };

        /// <summary>
        /// This method and both ShowElements overloads do nothing in this stub; Revit redraws the
        /// active view, or zooms to the given elements.
        /// </summary>
        public void RefreshActiveView() { }

        public void ShowElements(ElementId elementId) { }

        public void ShowElements(ICollection<ElementId> elementIds) { }
    }

    public class UIView
    {
        public UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>
        /// Closes nothing in this stub; Revit closes the view's window.
        /// </summary>
        public void Close() { }
    }

    /// <summary>The tabs, panels and items an add-in created; items remember name and state.</summary>
    public class Ribbon
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new Exceptions.ArgumentException("The tab already exists: " + tabName);
            _tabs[tabName] = new List<RibbonPanel>();
        }

        /// <summary>
        /// Panel names are not checked for duplicates here, while Revit refuses a second panel of
        /// the same name on a tab.
        /// </summary>
        public RibbonPanel CreatePanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels(tabName).Add(panel);
            return panel;
        }

        public IList<RibbonPanel> GetPanels(string tabName) => new List<RibbonPanel>(Panels(tabName));

        private List<RibbonPanel> Panels(string tabName)
            => _tabs.TryGetValue(tabName, out var panels) ? panels : throw new Exceptions.ArgumentException("There is no tab named " + tabName);
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        public RibbonPanel(string name) { Name = name; }

        public string Name { get; }
        public bool Enabled { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any data that is not a pulldown is cast to PushButtonData, so split buttons, text
            // boxes and other items that Revit accepts throw InvalidCastException here; a
            // pulldown's tooltip is not copied either.
            RibbonItem item = itemData is PulldownButtonData
                ? new PulldownButton(itemData.Name, itemData.Text)
                : new PushButton((PushButtonData)itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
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
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name, string text)
        {
            Name = name;
            ItemText = text;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        // Held as object so that the class loads where WPF does not.
        private object _largeImage;
        private object _image;

        protected RibbonButton(string name, string text) : base(name, text) { }

        public ImageSource LargeImage
        {
            get => (ImageSource)_largeImage;
            set => _largeImage = value;
        }

        public ImageSource Image
        {
            get => (ImageSource)_image;
            set => _image = value;
        }
    }

    public class PushButton : RibbonButton
    {
        public PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            ToolTip = data.ToolTip;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _buttons = new List<PushButton>();

        public PulldownButton(string name, string text) : base(name, text) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _buttons.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => new List<PushButton>(_buttons);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ExternalEventArgs : System.EventArgs { }
}
