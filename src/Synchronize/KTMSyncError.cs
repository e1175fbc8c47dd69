/*
 * Declares an empty public class with no fields or methods.
 */
namespace ServerManager.Synchronize
{
    public class KTMSyncError
    {
    }
}
