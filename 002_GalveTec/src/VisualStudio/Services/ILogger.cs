namespace GalveTec.VisualStudio.Services
{
    /// <summary>
    /// The IDE's log, handed through TypeInfoSerializer to the member serializers. Nothing is
    /// written to it yet, so it has no members.
    /// </summary>
    public interface ILogger
    {
    }
}
