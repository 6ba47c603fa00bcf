using System;
using System.Threading;
using log4net;

namespace Intel.DAL.ResourcePools
{
    /// <summary>
    /// Runs work items on background threads. An exception that an item throws is logged and
    /// does not end the process.
    /// </summary>
    public class NamedThreadPool
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(NamedThreadPool));
        private readonly string _name;

        internal NamedThreadPool(string name)
        {
            _name = name;
        }

        public void QueueWorkItem(Action workItem)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    workItem();
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Work item in thread pool '{0}' failed", _name), e);
                }
            });
        }
    }
}
