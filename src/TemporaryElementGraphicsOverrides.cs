using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.LightboxDB
{
    /// <summary>
    /// Class to keep track of Elements that require having a temporary Graphics Override applied, in order to visually encounter the red ValidationControl in the object's place
    /// </summary>
    class TemporaryElementGraphicsOverrides
    {
        /// <summary>
        /// HashSet that keeps track for valid objects that we should change the GraphicsOverrides
        /// </summary>
        private static Dictionary<Document, HashSet<ElementId>> s_doc2ElemGraphicsOverridesWithSelectionColor = new Dictionary<Document, HashSet<ElementId>>();

        /// <summary>
        /// Identify if the graphic overrides with SelectionColor are active
        /// </summary>
        /// <param name="doc">Revit host document</param>
        /// <returns>true if the SoftValidation graphics overrides active for the document</returns>
        public static bool HasAnyTemporaryGraphicsOverridesWithSelectionColor(Document doc)
        {
            bool result = false;
            // The map is only ever null if something resets it, since the field initializer
            // creates it; the check keeps this query from throwing in that case.
            if ((null != doc) && (null != s_doc2ElemGraphicsOverridesWithSelectionColor))
            {
                HashSet<ElementId> idsOverrides = null;
                bool success = s_doc2ElemGraphicsOverridesWithSelectionColor.TryGetValue(doc, out idsOverrides);
                // A document that was added and then emptied would still have a key, so the set
                // must be checked for content, not only for presence.
                if (success && idsOverrides.Any())
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Save Elements' Ids that have temporary Graphics Overrides applied for the purpose of visually encountering the ValidationControl red color
        /// </summary>
        /// <param name="doc">Revit host document</param>
        /// <param name="idsTempGraphicsOverrides">Elements' Ids that have temporary Graphics Overrides applied</param>
        public static void AddTempGraphicsOverridesWithSelectionColor(Document doc, HashSet<ElementId> idsTempGraphicsOverrides)
        {
            // Null or empty input returns early so that no document gets an empty set, which would
            // otherwise sit in the map with nothing to report.
            if ((null == doc) || (null == idsTempGraphicsOverrides) || (idsTempGraphicsOverrides.Count < 1))
            {
                return;
            }

            if (null == s_doc2ElemGraphicsOverridesWithSelectionColor)
            {
                s_doc2ElemGraphicsOverridesWithSelectionColor = new Dictionary<Document, HashSet<ElementId>>();
            }

            HashSet<ElementId> idsOverrides = null;
            bool bFound = s_doc2ElemGraphicsOverridesWithSelectionColor.TryGetValue(doc, out idsOverrides);
            if (!bFound)
            {
                // The set is created once per document and then filled through the indexer, so
                // repeated calls merge ids; HashSet drops duplicates.
                s_doc2ElemGraphicsOverridesWithSelectionColor.Add(doc, new HashSet<ElementId>());
            }

            foreach (ElementId id in idsTempGraphicsOverrides)
            {
                s_doc2ElemGraphicsOverridesWithSelectionColor[doc].Add(id);
            }
        }

        /// <summary>
        /// Removes the Document and all of its Element Ids from the Hashed Dictionary
        /// </summary>
        /// <param name="doc">Revit host document</param>
        public static void RemoveTempGraphicsOverridesWithSelectionColor(Document doc)
        {
            if (null == doc)
            {
                return;
            }

            if (null != s_doc2ElemGraphicsOverridesWithSelectionColor)
            {
                // Remove on a missing key returns false without throwing, so calling this for a
                // document that was never added is harmless.
                s_doc2ElemGraphicsOverridesWithSelectionColor.Remove(doc);
            }
        }
    }

}
