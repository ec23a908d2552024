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

        public bool PassesFilter(Element element) => Passes(element);

        public bool IsValidObject => true;

        public void Dispose() { }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int m_category;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            m_category = (int)category;
        }

        public ElementCategoryFilter(ElementId categoryId)
        {
            m_category = categoryId.IntegerValue;
        }

        public ElementId CategoryId => new ElementId(m_category);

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

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> m_filters;

        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2)
        {
            m_filters = new List<ElementFilter> { filter1, filter2 };
        }

        public LogicalOrFilter(IList<ElementFilter> filters)
        {
            m_filters = filters.ToList();
        }

        internal override bool Passes(Element element) => m_filters.Any(f => f.Passes(element));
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

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            m_doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            HashSet<int> ids = new HashSet<int>(elementIds.Select(i => i.IntegerValue));
            m_elements = document.m_elements.Values.Where(e => ids.Contains(e.m_id)).ToList();
        }

        public bool IsValidObject => true;

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));

        public FilteredElementCollector WhereElementIsElementType()
        {
            m_elements = m_elements.Where(e => e is ElementType).ToList();
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            m_elements = m_elements.Where(e => !(e is ElementType)).ToList();
            return this;
        }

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

        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            m_elements = m_elements.Where(e => other.m_elements.Contains(e)).ToList();
            return this;
        }

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            HashSet<int> ids = new HashSet<int>(idsToExclude.Select(i => i.IntegerValue));
            m_elements = m_elements.Where(e => !ids.Contains(e.m_id)).ToList();
            return this;
        }

        public IList<Element> ToElements() => m_elements.ToList();

        public ICollection<ElementId> ToElementIds() => m_elements.Select(e => e.Id).ToList();

        public Element FirstElement() => m_elements.FirstOrDefault();

        public ElementId FirstElementId() => m_elements.Count > 0 ? m_elements[0].Id : ElementId.InvalidElementId;

        public int GetElementCount() => m_elements.Count;

        public IEnumerator<Element> GetEnumerator() => m_elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
