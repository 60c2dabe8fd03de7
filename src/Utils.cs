/*
 * Static helpers that connect Revit elements and references to the Lightbox repositories. Element
 * ids pass as their integer strings in both directions. References are resolved either to a local
 * element id or, through external data or a Revit link instance, to a repository reference id plus
 * an external id. KeepRvtReferencesWithAssociations builds on these lookups to filter a selection
 * down to references that have associations stored in the document's Lightbox project. The
 * category tests classify an element by its built-in category alone.
 */
namespace Autodesk.LightboxDB
{
    using Autodesk.CoordinationModelDB;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using LightboxCore;
    using LightboxCore.Repository;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class Utils
    {
        /// <summary>
        /// Get material by name.
        /// </summary>
        /// <param name="document"> Document object. </param>
        /// <param name="materialName">Name of the Material.</param> 
        internal static Material GetMaterialByName(Document document, String materialName)
        {
            // Scans every Material in the document in collector order; the cost grows linearly
            // with the number of materials.
            FilteredElementCollector materialCollector = new FilteredElementCollector(document);
            materialCollector.WherePasses(new ElementClassFilter(typeof(Material)));
            IList<Element> paintMaterials = materialCollector.ToElements();
            Material paintMaterial = null;

            foreach (Element material in paintMaterials)
            {
                // The class filter admits only Material elements, so this cast does not yield null
                // here.
                Material matt = material as Material;
                // String equality is ordinal and case-sensitive, so "Concrete" does not match
                // "concrete". When two materials share a name, the first one collected wins, and
                // null is returned when none match.
                if (materialName == matt.Name)
                {
                    paintMaterial = matt;
                    break;
                }
            }
            return paintMaterial;
        }

        /// <summary>
        /// Get data that represents a linked element within the Lightbox domain.
        /// </summary>
        /// <param name="document"> Document object. </param>
        /// <param name="refElement">Reference object for picked element.</param>
        /// <param name="nRefId">Reference id in Lightbox store for current project.</param>
        /// <param name="strExternalId">Unique id of element in Revit model.</param>
        /// <param name="externalRefVer">Version info for linked element.</param>
        internal static void GetDataFor_Reference_ToExternalElement(Document document,
            Reference refElement,
            out int nRefId,
            out string strExternalId,
            out int externalRefVer)
        {
            // These defaults reach the caller unchanged when the repository is missing or the
            // reference matches neither branch below. An nRefId of -1 therefore means that no
            // reference id was looked up.
            nRefId = -1;
            strExternalId = null;
            externalRefVer = 0;

            // The document's Lightbox project id is the key for the references repository used
            // below.
            string strProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(document);
            IReferencesRepository refRepo = Engine.GetReferencesRepository(strProjectId);
            if (refRepo != null)
            {
                // refElement must be non-null, because its ElementId is read here without a check.
                ExternalDataInstance extInst = ExternalDataInstanceUtils.GetExternalDataInstance(document, refElement.ElementId);
                if (extInst != null)
                {
                    string strLinkedProjectId = ExternalDataInstanceUtils.GetProjectId(extInst);
                    string strLinkedFileId = ExternalDataInstanceUtils.GetItemId(extInst);
                    // The external id and version are assigned before the id check below, so a
                    // caller can get them back while nRefId stays -1.
                    strExternalId = ExternalDataTypeManager.GetOriginalExternalId(document, refElement);
                    externalRefVer = ExternalDataInstanceUtils.GetVersion(extInst);

                    // The repository lookup runs only when the project id, file id and external id
                    // are all present; any empty one leaves nRefId at -1.
                    if (!string.IsNullOrEmpty(strLinkedProjectId) && !string.IsNullOrEmpty(strLinkedFileId) && !string.IsNullOrEmpty(strExternalId))
                    {
                        nRefId = refRepo.FindReferenceId(strLinkedProjectId, strLinkedFileId);
                    }
                }
                else
                {
                    // Without external data, the reference's ElementId can instead name a
                    // RevitLinkInstance in the host document, and LinkedElementId names the
                    // element inside that link.
                    Element rvte = document.GetElement(refElement.ElementId);
                    if (rvte is RevitLinkInstance)
                    {
                        RevitLinkInstance rli = rvte as RevitLinkInstance;
                        if (rli != null)
                        {
                            // GetLinkDocument returns null for an unloaded link; the
                            // null-conditional below then passes a null path to FindReferenceId.
                            Document linkDoc = rli.GetLinkDocument();

                            // The external id is the linked element's id as an integer string, for
                            // example "4711" for ElementId 4711 in the link.
                            strExternalId = refElement.LinkedElementId.ToString();
                            // Link-instance references are keyed by the link document's path with
                            // an empty file id, unlike the project and file pair used for external
                            // data.
                            nRefId = refRepo.FindReferenceId(linkDoc?.PathName, "");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenient method to return the actual ElementId of some local element from within the domain managed by Revit.
        /// </summary>
        /// <param name="elem">Input element.</param>
        /// <returns>The local element's unique id associated with the input element.</returns>
        internal static string GetIdFor_LocalElement(Element elem)
        {
            // A null element yields null rather than throwing.
            string strFoundId = null;
            if (elem != null)
            {
                strFoundId = GetIdFor_LocalElement(elem.Id);
            }
            return strFoundId;
        }

        /// <summary>
        /// Convenient method to return the actual ElementId of some local element from within the domain managed by Revit.
        /// </summary>
        /// <param name="elemId">Input element id.</param>
        /// <returns>The local element's unique id.</returns>
        internal static string GetIdFor_LocalElement(ElementId elemId)
        {
            string strFoundId = null;
            if (elemId != null)
            {
                // The id's integer value becomes the string, for example ElementId 12345 gives
                // "12345". GetRvtReferenceForLocalLightboxId parses this form back.
                strFoundId = elemId.ToString();
            }
            return strFoundId;
        }

        /// <summary>
        /// Returns a local element id for a reference. The element is a local element in Revit.
        /// </summary>
        internal static string GetIdFor_Reference_ToLocalElement(Document document, Reference refElement)
        {
            string strFoundId = null;
            if (refElement != null)
            {
                // Only a reference to a whole element in this document qualifies. A reference to a
                // face or edge has a different ElementReferenceType, and a reference into a link
                // carries a valid LinkedElementId; both give null.
                if ((ElementReferenceType.REFERENCE_TYPE_NONE == refElement.ElementReferenceType) &&
                    (refElement.LinkedElementId == ElementId.InvalidElementId))
                {
                    strFoundId = refElement.ElementId.ToString();
                }
            }
            return strFoundId;
        }

        /// <summary>
        /// Returns a reference to the element of the document whose id is given as a local Lightbox id,
        /// or null if no such element is found.
        /// </summary>
        internal static Reference GetRvtReferenceForLocalLightboxId(Document doc, string localLbId)
        {
            Reference reference = null;

            if ((doc != null) && !string.IsNullOrWhiteSpace(localLbId))
            {
                try
                {
                    int idVal = -1;
                    // Text that is not an integer, such as "abc", leaves reference null without
                    // touching the document, while "12345" is looked up as ElementId 12345.
                    if (int.TryParse(localLbId, out idVal))
                    {
                        ElementId eid = new ElementId(idVal);
                        Element elem = doc.GetElement(eid);
                        if (elem != null)
                        {
                            reference = new Reference(elem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the lookup is reported as a debug warning, and the method
                    // still returns null instead of rethrowing.
                    Revit.ApplicationServices.Application.PostInHouseDbgWarn(ex.Message, "Sample Developer", "01-Nov-2021",
                        153, "E:\\Ship\\2023_px64\\RevitAdditions\\Source\\Addins\\Lightbox\\Source\\LightboxDB\\Utils.cs");
                }
            }

            return reference;
        }

        /// <summary>
        /// Method to retrieve an element from the Revit host doc given the element is a link-instance and 
        /// its element id is retrieved from a link doc found with link path.
        /// </summary>
        internal static Reference GetReferenceInHostDocForElementInRevitLinkedInstance(Document document, string linkPathName, ElementId linkedElemId)
        {
            Reference hostDocRefForLinkedElement = null;

            FilteredElementCollector fec = new FilteredElementCollector(document);
            // Only link instances are collected, so each loaded link document is reached through
            // an instance placed in this host.
            fec.OfClass(typeof(RevitLinkInstance));

            IList<Element> rlis = fec.ToElements();
            foreach (Element elem in rlis)
            {
                RevitLinkInstance rli = (RevitLinkInstance)elem;
                Document linkDoc = rli.GetLinkDocument();
                if (linkDoc != null)
                {
                    // Paths are compared exactly. When several instances share the link document,
                    // the first one collected is used to build the reference.
                    if (linkPathName == linkDoc.PathName)
                    {
                        Element linkedElem = linkDoc.GetElement(linkedElemId);
                        if (linkedElem == null)
                        {
                            // The search stops here instead of trying further instances, because
                            // they all expose the same link document and so the element would be
                            // missing there too.
                            break;
                        }

                        Reference refInRvtLink = new Reference(linkedElem);
                        // CreateLinkReference turns a reference inside the link document into one
                        // the host document can use, placed through this particular instance.
                        hostDocRefForLinkedElement = refInRvtLink.CreateLinkReference(rli);
                        break;
                    }
                }
            }

            return hostDocRefForLinkedElement;
        }

        /// <summary>
        /// Check to see if the element is an analytical element.
        /// </summary>
        /// <returns>True if analytical element, false otherwise.</returns>
        internal static bool IsAnalyticalElement(Element elem)
        {
            bool bAnalytical = false;

            // An element without a category is never analytical.
            if (elem != null && elem.Category != null)
            {
                BuiltInCategory bic = elem.Category.BuiltInCategory;
                if (BuiltInCategory.OST_AnalyticalNodes == bic ||
                    BuiltInCategory.OST_AnalyticalMembers == bic)
                {
                    bAnalytical = true;
                }
            }

            return bAnalytical;
        }

        /// <summary>
        /// Check to see if the element is a physical element - one that contributes to the architectural, structural, MEPFP design.
        /// </summary>
        /// <returns>True if physical element, false otherwise.</returns>
        internal static bool IsPhysicalElement(Element elem)
        {
            bool isPhysical = false;

            if (elem != null && elem.Category != null)
            {
                // Only the categories listed below count as physical; any other category, or a
                // missing category, leaves the result false.
                switch (elem.Category.BuiltInCategory)
                {
                    case BuiltInCategory.OST_StructuralColumns:
                    case BuiltInCategory.OST_StructuralFraming:
                    case BuiltInCategory.OST_Floors:
                    case BuiltInCategory.OST_Walls:
                    case BuiltInCategory.OST_StructuralFoundation:
                    case BuiltInCategory.OST_Columns:
                    case BuiltInCategory.OST_GenericModel:
                    case BuiltInCategory.OST_Mass:
                    case BuiltInCategory.OST_Parts:
                    case BuiltInCategory.OST_CurtainWallPanels:
                    case (BuiltInCategory)(-2000175):
                    case BuiltInCategory.OST_Ramps:
                    case BuiltInCategory.OST_Roofs:
                    case BuiltInCategory.OST_Stairs:
                    case BuiltInCategory.OST_StructuralTruss:
                    case BuiltInCategory.OST_StructuralFramingSystem:
                        isPhysical = true;
                        break;
                }
            }

            return isPhysical;
        }

        /// <summary>
        /// Check to see if referenced element is an analytical element.
        /// </summary>
        /// <returns>True if analytical element, false otherwise.</returns>
        internal static bool IsAnalyticalElement(Document doc, Reference elemRef)
        {
            bool bAnalytical = false;

            if (doc != null && elemRef != null)
            {
                // For a reference into a link, ElementId names the link instance in this document,
                // so its category is checked rather than the linked element's, and the result is
                // false.
                Element elem = doc.GetElement(elemRef.ElementId);

                bAnalytical = IsAnalyticalElement(elem);
            }

            return bAnalytical;
        }

        /// <summary>
        /// Check to see if referenced element is a physical element.
        /// </summary>
        /// <returns>True if physical element, false otherwise.</returns>
        internal static bool IsPhysicalElement(Document doc, Reference elemRef)
        {
            bool isPhysical = false;

            if (doc != null && elemRef != null)
            {
                // As with the analytical check, a link reference resolves to the link instance in
                // this document, which is not in the physical category list.
                Element elem = doc.GetElement(elemRef.ElementId);
                isPhysical = IsPhysicalElement(elem);
            }

            return isPhysical;
        }

        internal static bool KeepRvtReferencesWithAssociations(
            Document doc,
            IList<Reference> elemRefs,
            out IList<Reference> elemRefsWithAssoc)
        {
            // The output list is created before any check, so callers always get a non-null list,
            // empty when the inputs are null or empty or the repositories are unavailable.
            elemRefsWithAssoc = new List<Reference>();

            if (doc != null && elemRefs != null && elemRefs.Any())
            {
                string strProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                if (!string.IsNullOrEmpty(strProjectId))
                {
                    IAssociationsRepository assRepo = Engine.GetAssociationsRepository(strProjectId);
                    if (assRepo != null)
                    {
                        // Kept references stay in their input order, and each one is added at most
                        // once.
                        foreach (Reference elemRef in elemRefs)
                        {
                            // The debug flag is read again for each reference. It selects a path
                            // that also handles linked references; the other path keeps only local
                            // ones.
                            if (Application.IsDebugModeSet("LinkCloudSvf"))
                            {
                                int nRefId = -1;
                                string localElemId = GetIdFor_Reference_ToLocalElement(doc, elemRef);
                                if (!string.IsNullOrEmpty(localElemId))
                                {
                                    // A local element is searched under the local project's own
                                    // reference id.
                                    nRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(strProjectId);
                                }
                                else
                                {
                                    int externalRefVer = 0;
                                    // For a non-local reference, this call fills both nRefId and
                                    // localElemId with the linked reference id and the external
                                    // element id, replacing the null returned above.
                                    GetDataFor_Reference_ToExternalElement(doc, elemRef, out nRefId, out localElemId, out externalRefVer);
                                }

                                // When no reference exists for nRefId, for example -1 from a
                                // failed external lookup, the element is skipped.
                                LightboxCore.Model.Reference ref2Search = LightboxCore.ReferencesRepoHelper.FindReference(strProjectId, nRefId);
                                if (ref2Search != null)
                                {
                                    if (LightboxCore.AssociationsRepoHelper.HasAnyAssociation(strProjectId, localElemId, nRefId))
                                    {
                                        elemRefsWithAssoc.Add(elemRef);
                                    }
                                }
                            }
                            else
                            {
                                // In this path a reference into a link gets a null id here and is
                                // never kept.
                                string localElemId = GetIdFor_Reference_ToLocalElement(doc, elemRef);
                                if (!string.IsNullOrEmpty(localElemId))
                                {
                                    var refId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(strProjectId);
                                    LightboxCore.Model.Reference ref2Search = LightboxCore.ReferencesRepoHelper.FindReference(strProjectId, refId);
                                    if (ref2Search != null)
                                    {
                                        // The element counts first if the repository has
                                        // associations for it as an external id under the local
                                        // reference.
                                        IEnumerable<LightboxCore.Model.Association> localAssoc = assRepo.FindByExternalId(refId, localElemId);
                                        if (localAssoc != null && localAssoc.Any())
                                        {
                                            elemRefsWithAssoc.Add(elemRef);
                                        }
                                        else
                                        {
                                            // Otherwise the element's local-id associations are
                                            // scanned, and it is kept only if one of them belongs
                                            // to the same local reference id.
                                            localAssoc = assRepo.FindByLocalId(localElemId);
                                            if (localAssoc != null && localAssoc.Any())
                                            {
                                                foreach (LightboxCore.Model.Association ass in localAssoc)
                                                {
                                                    if (ass.ReferenceId == refId)
                                                    {
                                                        elemRefsWithAssoc.Add(elemRef);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The result is true exactly when at least one reference was kept.
            return (elemRefsWithAssoc.Count > 0);
        }
    }
}
