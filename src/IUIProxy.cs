/*
 * Interface for notifying a UI layer of repository updates and finished change calculations.
 */
namespace Autodesk.LightboxDB
{
    using Autodesk.Revit.DB;

    interface IUIProxy
    {
        void LighboxReposUpdated(string lbProjectId);
        void ChangesCalculationFinished(Document doc);
    }
}
