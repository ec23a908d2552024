// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        internal abstract bool Passes(Element element);

        public void Dispose() { }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int m_category;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            m_category = (int)category;
        }

        internal override bool Passes(Element element) => (int)element.m_category == m_category;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;

        public ElementClassFilter(Type type)
        {
            m_type = type;
        }

        internal override bool Passes(Element element) => m_type.IsInstanceOfType(element);
    }

    // Each narrowing call changes this collector in place and returns it, as in Revit.
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document m_doc;
        private List<Element> m_elements;

        public FilteredElementCollector(Document document)
        {
            m_doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            m_elements = document.m_elements.Values.ToList();
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            m_elements = m_elements.Where(filter.Passes).ToList();
            return this;
        }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            m_elements = m_elements.Concat(other.m_elements).Distinct().OrderBy(e => e.m_id).ToList();
            return this;
        }

        /// <summary>
        /// Extraction and iteration work here even when no filter has been applied, and then return
        /// every element of the document. Revit throws an InvalidOperationException in that case.
        /// </summary>
        public IList<Element> ToElements() => m_elements.ToList();

        public IEnumerator<Element> GetEnumerator() => m_elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
