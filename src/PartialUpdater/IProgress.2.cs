using System;

namespace ZenlaRen.PartialUpdater
{
    public interface IProgress
    {
        /// <summary>
        /// Reports completed out of total, with custom data passed along to progress listeners.
        /// </summary>
        void ReportProgress(long completed, long total, object data);
        void ReportMessage(string msg);
        void ReportError(Exception ex);

        /// <summary>
        /// SetTotal and SetCustomData set values ahead of later reports.
        /// </summary>
        void SetTotal(long total);
        void SetCustomData(object data);

        event EventHandler<ProgressedEventArgs> OnProgressed;
        event EventHandler<MessagedEventArgs> OnMessaged;
        event EventHandler<ProgressErrorEventArgs> OnProgressError;
    }
}
