namespace ZenlaRen.PartialUpdater
{
	using System;

	/// <summary>
	/// Presents a concept of downloading progressing.
	/// </summary>
	public class DownloadProgress : IProgress
	{
		/// <summary>
		/// Gets or sets the total bytes.
		/// </summary>
		/// <value>
		/// The total bytes.
		/// </value>
		public long TotalBytes { get; set; }

		/// <summary>
		/// Gets or sets the downloaded bytes.
		/// </summary>
		/// <value>
		/// The downloaded bytes.
		/// </value>
		public long DownloadedBytes { get; set; }

		/// <summary>
		/// Set the total.
		/// </summary>
		/// <param name="total">The total.</param>
		public void SetTotal(long total)
		{
			// The value is only stored; ReportProgress neither reads nor updates it.
			this.TotalBytes = total;
		}

		/// <summary>
		/// Occurs when [on started].
		/// </summary>
		public event EventHandler<StartedEventArgs> OnStarted;

		/// <summary>
		/// Occurs when [on canceled].
		/// </summary>
		public event EventHandler<CanceledEventArgs> OnCanceled;

		/// <summary>
		/// Occurs when [on completed].
		/// </summary>
		public event EventHandler<CompletedEventArgs> OnCompleted;

		/// <summary>
		/// Occurs when [on progressed].
		/// </summary>
		public event EventHandler<ProgressedEventArgs> OnProgressed;

		/// <summary>
		/// Occurs when [on messaged].
		/// </summary>
		public event EventHandler<MessagedEventArgs> OnMessaged;

		/// <summary>
		/// Occurs when [on progress error].
		/// </summary>
		public event EventHandler<ProgressErrorEventArgs> OnProgressError;

		/// <summary>
		/// Report progress
		/// </summary>
		/// <param name="completed">The completed.</param>
		/// <param name="total">The total.</param>
		/// <param name="data">The data.</param>
		public void ReportProgress(long completed, long total, object data)
		{
			// completed is a delta added to the running total, and the total argument is passed on
			// but not stored. ProgressedEventArgs.Completed carries the same delta, so listeners
			// needing the sum read DownloadedBytes. Example: chunks of 1,024,000 and 500 give
			// DownloadedBytes 1,024,500 and two events with Completed 1,024,000 then 500.
			DownloadedBytes += completed;
			// Handlers run synchronously on whatever thread reports, so handlers that touch the UI
			// must marshal themselves.
			if (this.OnProgressed != null)
			{
				this.OnProgressed(this, new ProgressedEventArgs()
				{
					Completed = completed,
					Total = total,
					Data = data
				});
			}
		}

		/// <summary>
		/// Called when [start].
		/// </summary>
		public void Started()
		{
			// Each event is raised only when it has subscribers; otherwise the call does nothing.
			if (this.OnStarted != null)
			{
				this.OnStarted(this, new StartedEventArgs());
			}
		}

		/// <summary>
		/// Called when [cancel].
		/// </summary>
		public void Canceled()
		{
			if (this.OnCanceled != null)
			{
				this.OnCanceled(this, new CanceledEventArgs());
			}
		}

		/// <summary>
		/// Called when [complete].
		/// </summary>
		public void Completed()
		{
			if (this.OnCompleted != null)
			{
				this.OnCompleted(this, new CompletedEventArgs());
			}
		}

		/// <summary>
		/// Report error
		/// </summary>
		/// <param name="ex">The ex.</param>
		public void ReportError(Exception ex)
		{
			if (this.OnProgressError != null)
			{
				this.OnProgressError(this, new ProgressErrorEventArgs()
				{
					Exception = ex
				});
			}
		}

		/// <summary>
		/// Sets the custom data.
		/// </summary>
		/// <param name="data">The data.</param>
		public void SetCustomData(object data)
		{
		}

		/// <summary>
		/// Reports the message.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		public void ReportMessage(string msg)
		{
			if (this.OnMessaged != null)
			{
				this.OnMessaged(this, new MessagedEventArgs()
				{
					Message = msg
				});
			}
		}
	}

	/// <summary>
	/// Class StartedEventArgs.
	/// </summary>
	public class StartedEventArgs : EventArgs
	{
	}

	/// <summary>
	/// Class ProgressedEventArgs.
	/// </summary>
	public class ProgressedEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets the completed.
		/// </summary>
		/// <value>The completed.</value>
		public long Completed { get; set; }

		/// <summary>
		/// Gets or sets the total.
		/// </summary>
		/// <value>The total.</value>
		public long Total { get; set; }

		/// <summary>
		/// Gets or sets the data.
		/// </summary>
		/// <value>The data.</value>
		public object Data { get; set; }
	}

	/// <summary>
	/// Class CanceledEventArgs.
	/// </summary>
	public class CanceledEventArgs : EventArgs
	{
	}

	/// <summary>
	/// Class CompletedEventArgs.
	/// </summary>
	public class CompletedEventArgs : EventArgs
	{
	}

	/// <summary>
	/// Class MessagedEventArgs.
	/// </summary>
	public class MessagedEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message { get; set; }
	}

	/// <summary>
	/// Class ProgressErrorEventArgs.
	/// </summary>
	public class ProgressErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets the exception.
		/// </summary>
		/// <value>The exception.</value>
		public Exception Exception { get; set; }
	}
}
