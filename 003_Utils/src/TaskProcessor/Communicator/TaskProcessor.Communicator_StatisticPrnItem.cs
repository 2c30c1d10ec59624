/*
 * Holds one print record's data in public fields with no logic, so callers set and read every
 * value directly.
 */
using System.Timers;
using System.Collections.Concurrent;
using System.Printing;
using System.ServiceProcess;
namespace TaskProcessor.Communicator
{
    public class StatisticPrnItem
    {
        public string srcFilepath;
        public string filepath;
        public string pdfFilepath;
        public int root;
        public Utils.FileType srcf;
        /// <summary>
        /// Stays zero until a caller assigns it.
        /// </summary>
        public int printedPages;
        public Utils.RC rc;
        public int srcListIdx;
    }
}
