namespace DocumentCache
{
    /// <summary>
    /// Common base of the document services.
    /// </summary>
    public abstract class ServiceBase
    {
    }
}
