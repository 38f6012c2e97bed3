namespace ShareMem
{
    public class ShareMemCtlInfo /* NOTES : Names Of The Share Memory Semaphores. */
    {
        //------------------------------------------------------------------------
        // Every instance and process must find the semaphores under these names.
        //------------------------------------------------------------------------
        public const string strShareMemAcessMutexName = "ShareMemAcessMutex";
        public const string strShareMemControlMutexName = "ShareMemControlMutex";
        public const string strSharMemAvailBufferMutexName = "ShareMemAvailBufferMutex";
    }
}
