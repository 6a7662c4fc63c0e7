namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// Tells of exceptions that the engine could not return to a caller.
    /// </summary>
    public interface IBoundaryExceptionService
    {
        event CoreLib.PageInfo StrandedServerException;
    }
}
