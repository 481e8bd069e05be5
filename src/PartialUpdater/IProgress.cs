namespace ZenlaRen.PartialUpdater
{
	using System;

	/// <summary>
	/// Interface IProgress.
	/// </summary>
	public interface IProgress
	{
		/// <summary>
		/// Gets the total bytes.
		/// </summary>
		/// <value>The total bytes.</value>
		long TotalBytes { get; }

		/// <summary>
		/// Gets the downloaded bytes.
		/// </summary>
		/// <value>The downloaded bytes.</value>
		long DownloadedBytes { get; }

		/// <summary>
		/// Sets the total.
		/// SetTotal and SetCustomData set values ahead of later reports.
		/// </summary>
		/// <param name="total">The total.</param>
		void SetTotal(long total);

		/// <summary>
		/// Occurs when [on started].
		/// </summary>
		event EventHandler<StartedEventArgs> OnStarted;

		/// <summary>
		/// Occurs when [on canceled].
		/// </summary>
		event EventHandler<CanceledEventArgs> OnCanceled;

		/// <summary>
		/// Occurs when [on completed].
		/// </summary>
		event EventHandler<CompletedEventArgs> OnCompleted;

		/// <summary>
		/// Occurs when [on progressed].
		/// </summary>
		event EventHandler<ProgressedEventArgs> OnProgressed;

		/// <summary>
		/// Occurs when [on messaged].
		/// </summary>
		event EventHandler<MessagedEventArgs> OnMessaged;

		/// <summary>
		/// Occurs when [on progress error].
		/// </summary>
		event EventHandler<ProgressErrorEventArgs> OnProgressError;

		/// <summary>
		/// Called when [start].
		/// </summary>
		void Started();

		/// <summary>
		/// Reports the progress: completed out of total, with custom data passed along to progress listeners.
		/// </summary>
		/// <param name="completed">The completed.</param>
		/// <param name="total">The total.</param>
		/// <param name="data">The data.</param>
		void ReportProgress(long completed, long total, object data);

		/// <summary>
		/// Sets the custom data.
		/// </summary>
		/// <param name="data">The data.</param>
		void SetCustomData(object data);

		/// <summary>
		/// Called when [complete].
		/// </summary>
		void Completed();

		/// <summary>
		/// Called when [cancel].
		/// </summary>
		void Canceled();

		/// <summary>
		/// Reports the error.
		/// </summary>
		/// <param name="ex">The ex.</param>
		void ReportError(Exception ex);

		/// <summary>
		/// Reports the message.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		void ReportMessage(string msg);
	}
}
