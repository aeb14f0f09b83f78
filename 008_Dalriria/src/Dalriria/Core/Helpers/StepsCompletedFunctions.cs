namespace Dalriria.Core.Helpers
{
    public enum StepsCompletedFunctions
    {
        Screenshot,
        Screencast,
        DragAndDrop,
        ViewFilePreview,
        VisitWebDashboard,
        SetupDalriria
    }
}
