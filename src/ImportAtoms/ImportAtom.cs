/*
 * Base for one attribute-level comparison between an XML element and its Revit element: each
 * subclass works out in Setup whether its attribute differs and what text describes the change,
 * then applies it in __ModifyElement. Setup runs lazily and at most once per instance, on the
 * first call to HasChanged, ChangeDescription or ModifyElement, so callers may use these in any
 * order.
 */
using Autodesk.Revit.DB;

namespace CalreDex.ImportAtoms;

internal abstract class ImportAtom
{
    protected Document RevitDocument { get; private set; }
    protected DDXmlElement XmlElement { get; private set; }
    protected Element Element { get; private set; }
    private bool has_changed;

    public abstract bool MustBeUnPinned { get; }

    protected ImportAtom(Document revitDoc, DDXmlElement element, Element revit_element)
    {
        RevitDocument = revitDoc;
        XmlElement = element;
        Element = revit_element;
        setup = false;
    }

    private bool setup;
    protected abstract void Setup(out bool has_changed);

    private void ensure_setup()
    {
        if (!setup)
        {
            Setup(out has_changed);
            setup = true;
        }
    }

    public bool HasChanged()
    {
        ensure_setup();
        return has_changed;
    }

    protected abstract string[] __ChangeDescription { get; }

    public string[] ChangeDescription
    {
        get
        {
            ensure_setup();
            return __ChangeDescription;
        }
    }

    protected abstract void __ModifyElement();

    public void ModifyElement()
    {
        ensure_setup();
        __ModifyElement();
    }
}
