namespace Autodesk.LightboxDB
{
    using Autodesk.Revit.DB;

    /// <summary>
    /// Forwards the add-in's UI notifications to the host's UI object, when the host has one.
    /// </summary>
    class UIProxyImpl : IUIProxy
    {
        public void LighboxReposUpdated(string lbProjectId)
        {
            Autodesk.Revit.DB.LightboxClientManager.GetInstance().UIProxy?.LighboxReposUpdated(lbProjectId);
        }

        public void ChangesCalculationFinished(Document doc)
        {
            Autodesk.Revit.DB.LightboxClientManager.GetInstance().UIProxy?.ChangesCalculationFinished(doc);
        }
    }
}
