/*
 * Implements Revit's ILightboxClientCallback by turning element ids into Elements of the given
 * document, wrapping them in References and calling RevitAssociationsHelper. Association queries
 * and edits go through that helper, and the graphics-override query is passed to Revit's own
 * manager. Each method returns false, or an empty set, when the document is null or an element id
 * does not resolve.
 */
using System.Collections.Generic;

namespace Autodesk.LightboxDB
{
    public class LightboxClientCallback : Autodesk.Revit.DB.ILightboxClientCallback
    {
        public bool HasTemporaryGraphicsOverrides(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId idElem)
        {
            // This is Autodesk.Revit.DB.LightboxClientManager, Revit's type, not the class of the
            // same name in this namespace.
            return Autodesk.Revit.DB.LightboxClientManager.GetInstance().HasTemporaryGraphicsOverrides(doc, idElem);
        }

        public bool AddAssociationBetweenLocalElements(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId first, Autodesk.Revit.DB.ElementId second)
        {
            bool bOk = false;
            if (null != doc)
            {
                Autodesk.Revit.DB.Element firstElem = doc.GetElement(first);
                Autodesk.Revit.DB.Element secondElem = doc.GetElement(second);
                // Both ids must resolve to elements; otherwise the method returns false without
                // calling the helper.
                if (null != firstElem && null != secondElem)
                {
                    // first is passed as the first reference and second as the second; the
                    // helper's result becomes the return value.
                    bOk = RevitAssociationsHelper.AddAnalytical2PhysicalRelationToLightboxRepos(doc, new Revit.DB.Reference(firstElem), new Revit.DB.Reference(secondElem));
                }
            }
            return bOk;
        }

        public bool RemoveAssociationsForLocalElement(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId id)
        {
            bool bOk = false;
            if (null != doc)
            {
                Autodesk.Revit.DB.Element elem = doc.GetElement(id);
                if (null != elem)
                {
                    Autodesk.Revit.DB.Reference reference = new Revit.DB.Reference(elem);
                    // The single element is wrapped in a one-item list, because the helper takes a
                    // list of references.
                    bOk = RevitAssociationsHelper.RemoveAssociationsFromLightboxRepos(doc, new List<Revit.DB.Reference>() { reference });
                }
            }
            return bOk;
        }

        public System.Collections.Generic.ISet<Autodesk.Revit.DB.ElementId> GetLocalCounterpartIdsForLocalElement(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId id)
        {
            ISet<Autodesk.Revit.DB.ElementId> ret = new HashSet<Autodesk.Revit.DB.ElementId>();

            if (null != doc)
            {
                Autodesk.Revit.DB.Element elem = doc.GetElement(id);
                if (null != elem)
                {
                    Autodesk.Revit.DB.Reference reference = new Revit.DB.Reference(elem);
                    if (null != reference)
                    {
                        IList<Autodesk.Revit.DB.Reference> lstValidCounterparts = new List<Revit.DB.Reference>();
                        Dictionary<Autodesk.Revit.DB.ElementId, HashSet<string>> mapInvalidCounterpartId2FailureMessages = new Dictionary<Autodesk.Revit.DB.ElementId, HashSet<string>>();
                        // Only the valid counterparts are used; the invalid ids and their failure
                        // messages are dropped.
                        RevitAssociationsHelper.GetValidCounterpartsForElement(doc, reference, out lstValidCounterparts, out mapInvalidCounterpartId2FailureMessages);
                        foreach(Autodesk.Revit.DB.Reference counterPartRef in lstValidCounterparts)
                        {
                            // Counterparts are reduced to element ids, and the set removes any
                            // duplicates.
                            ret.Add(counterPartRef.ElementId);
                        }
                    }
                }
            }
            return ret;
        }
    }
}
