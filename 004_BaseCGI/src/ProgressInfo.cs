/*
 * Holds the progress of one transfer: the local and web paths, the latest chunk sizes, the
 * expected sizes and the running totals.
 */
namespace BaseCGI
{
    public class ProgressInfo
    {
        public ProgressInfo()
        {
            LocalPath = WebPath = "";
            BytesReceived = BytesSent = 0;
            AllBytesToReceive = AllBytesToSend = 0;
            TotalBytesReceived = TotalBytesSent = 0;
        }

        public string LocalPath { get; set; }
        public string WebPath { get; set; }

        private long _bytesReceived = 0;

        /// <summary>
        /// Each assignment adds the value to TotalBytesReceived, so it takes chunk sizes rather
        /// than running totals; setting 100 then 50 gives a total of 150, and BytesSent works the
        /// same way.
        /// </summary>
        public long BytesReceived
        {
            get { return _bytesReceived; }
            set { _bytesReceived = value; TotalBytesReceived += _bytesReceived; }
        }

        private long _bytesSent = 0;

        public long BytesSent
        {
            get { return _bytesSent; }
            set { _bytesSent = value; TotalBytesSent += _bytesSent; }
        }

        public long AllBytesToReceive { get; set; }
        public long AllBytesToSend { get; set; }
        public long TotalBytesReceived { get; private set; }
        public long TotalBytesSent { get; private set; }
    }
}
