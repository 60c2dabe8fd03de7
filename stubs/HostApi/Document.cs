// Stand-in for the host CAD application's API: documents, elements, references and transactions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private int _nextId = 1;
        internal Transaction OpenTransaction;
        internal readonly List<Element> DeletedInTransaction = new List<Element>();

        public string PathName { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsModelInCloud { get; set; }
        public bool IsFamilyDocument { get; set; }

        // Host side: the central model's path, the storage (replaceable: "save as central"),
        // failures posted and link updates requested.
        public string CentralPath { get; set; }
        public GenericRepoLocalStorage Storage { get; set; } = new GenericRepoLocalStorage();
        public List<FailureMessage> PostedFailures { get; } = new List<FailureMessage>();
        public List<ElementId> LinkUpdateRequests { get; } = new List<ElementId>();

        internal IEnumerable<Element> Elements => _elements;

        // Host side: gives the element the next id and adds it.
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            _elements.Add(element);
            return element;
        }

        // Host side: deletes inside a started transaction; its Commit hands them to the updaters.
        public void Delete(params ElementId[] ids)
        {
            // Unlike the Revit API's Delete, which returns the ids of every element it deleted,
            // dependent elements included, this stub returns nothing and removes only the elements
            // named.
            if (OpenTransaction == null)
                throw new InvalidOperationException("Elements can only be deleted inside a started transaction.");
            foreach (ElementId id in ids)
            {
                Element e = GetElement(id);
                if (e != null && _elements.Remove(e))
                    DeletedInTransaction.Add(e);
            }
        }

        public Element GetElement(ElementId id) => id == null ? null : _elements.Find(e => e.Id == id);

        public ModelPath GetWorksharingCentralModelPath() =>
            IsWorkshared && CentralPath != null ? new ModelPath(CentralPath) : null;

        /// <summary>
        /// Returns nothing here, unlike the Revit API's PostFailure, which returns a
        /// FailureMessageKey for the posted message.
        /// </summary>
        public void PostFailure(FailureMessage message) => PostedFailures.Add(message);
    }

    public class ElementId : IEquatable<ElementId>
    {
        private readonly int _value;
        public ElementId(int id) { _value = id; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public static bool TryParse(string s, out ElementId id)
        {
            id = int.TryParse(s, out int v) ? new ElementId(v) : null;
            return id != null;
        }

        public bool Equals(ElementId other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => _value;
        public override string ToString() => _value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory
    {
        OST_ExternalDataReference, OST_AnalyticalNodes, OST_AnalyticalMembers, OST_StructuralColumns,
        OST_StructuralFraming, OST_Floors, OST_Walls, OST_StructuralFoundation, OST_Columns, OST_GenericModel,
        OST_Mass, OST_Parts, OST_CurtainWallPanels, OST_Ramps, OST_Roofs, OST_Stairs, OST_StructuralTruss,
        OST_StructuralFramingSystem
    }

    public class Category
    {
        internal Category(BuiltInCategory bic) { BuiltInCategory = bic; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public class Element
    {
        private readonly ElementId _typeId = ElementId.InvalidElementId;

        protected Element() { }
        public Element(BuiltInCategory category, ElementId typeId = null)
        {
            Category = new Category(category);
            _typeId = typeId ?? ElementId.InvalidElementId;
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Category Category { get; }
        public string Name { get; set; }
        public ElementId GetTypeId() => _typeId;
        public static ChangeType GetChangeTypeElementDeletion() => ChangeType.ElementDeletion;

        // Host side: set on a cloud-link instance element.
        public ExternalDataInstance ExternalDataInstance { get; set; }
        // Host side: set on an element of a linked cloud model (its id there and the link instance it came through).
        public string OriginalExternalId { get; set; }
        public ElementId LinkInstanceId { get; set; }
    }

    public class Material : Element
    {
        public Material(string name) { Name = name; }
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document _linkDoc;
        // Host side: a null document is an unloaded link.
        public RevitLinkInstance(Document linkDocument) { _linkDoc = linkDocument; }
        public Document GetLinkDocument() => _linkDoc;
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE }

    public class Reference
    {
        public Reference(Element element) : this(element.Id, ElementId.InvalidElementId) { }
        private Reference(ElementId id, ElementId linkedId) { ElementId = id; LinkedElementId = linkedId; }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; }
        /// <summary>
        /// Always REFERENCE_TYPE_NONE in this stub, whereas the Revit API reports the kind of
        /// geometry the reference points to.
        /// </summary>
        public ElementReferenceType ElementReferenceType => ElementReferenceType.REFERENCE_TYPE_NONE;

        public Reference CreateLinkReference(RevitLinkInstance link) => new Reference(link.Id, ElementId);
    }

    public class ModelPath
    {
        internal readonly string Path;
        internal ModelPath(string path) { Path = path; }
        /// <summary>
        /// Always true here; in the Revit API it becomes false once the object is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private bool _started;

        public Transaction(Document doc, string name) { _doc = doc; }

        /// <summary>
        /// Start returns nothing and does not refuse a second open transaction on the document,
        /// unlike the Revit API, which returns a TransactionStatus and will not start a transaction
        /// while another is open.
        /// </summary>
        public void Start() { _started = true; _doc.OpenTransaction = this; }

        /// <summary>
        /// Commit returns nothing and passes only deletions to the updaters in this stub, whereas
        /// the Revit API returns a TransactionStatus.
        /// </summary>
        public void Commit()
        {
            List<Element> deleted = _doc.DeletedInTransaction.ToList();
            _doc.DeletedInTransaction.Clear();
            UpdaterRegistry.ElementsDeleted(_doc, deleted);
            End();
        }

        // Deleted elements are not restored.
        public void RollBack() { _doc.DeletedInTransaction.Clear(); End(); }

        public void Dispose() { if (_started) RollBack(); }

        private void End() { _started = false; if (_doc.OpenTransaction == this) _doc.OpenTransaction = null; }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;
        private readonly bool _inverted;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { _category = category; _inverted = inverted; }
        internal override bool Passes(Element e) => (e.Category?.BuiltInCategory == _category) != _inverted;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        internal override bool Passes(Element e) => _type.IsInstanceOfType(e);
    }

    public class FilteredElementCollector
    {
        private readonly Document _doc;
        private readonly List<ElementFilter> _filters = new List<ElementFilter>();

        public FilteredElementCollector(Document doc) { _doc = doc; }
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector WherePasses(ElementFilter filter) { _filters.Add(filter); return this; }
        /// <summary>
        /// With no filter added this returns every element of the document, whereas the Revit API's
        /// collector throws when asked for elements without any filter applied.
        /// </summary>
        public IList<Element> ToElements() => _doc.Elements.Where(e => _filters.All(f => f.Passes(e))).ToList();
    }
}
