namespace ServerManager.Synchronize
{
    public class KTMProcessing
    {
        public KTMProcessing(long minutesRepeat)
        {
        }
    }
}
