namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Onboarding steps. Uploading from the desktop counts as the drag-and-drop step, opening an item
    /// in the browser as viewing a file preview, visiting the site as the dashboard step, and ending
    /// the tasks as the setup step.
    /// </summary>
    public enum StepsCompletedFunctions
    {
        Screenshot,
        Screencast,
        DragAndDrop,
        ViewFilePreview,
        VisitWebDashboard,
        SetupDalriria,
        DragDrop = DragAndDrop,
        Desktop = DragAndDrop,
        Found = ViewFilePreview,
        Redirected = VisitWebDashboard,
        EndDalriRiaTasks = SetupDalriria
    }
}
