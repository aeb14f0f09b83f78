namespace Dalriria.Core.Helpers
{
    public enum Stroke
    {
        small, medium, large
    }
}
