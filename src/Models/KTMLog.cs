/*
 * Empty class with no members; its instances carry no data.
 */
namespace ServerManager.Models
{
    public class KTMLog
    {
    }
}
