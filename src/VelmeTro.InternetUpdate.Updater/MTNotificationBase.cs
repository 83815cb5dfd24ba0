/*
 * Raises PropertyChanged for derived classes on one dispatcher's thread, so notices from worker
 * threads reach listeners there.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;

namespace VelmeTro.InternetUpdate.Updater
{
	public class MTNotificationBase : INotifyPropertyChanged
	{
		public void SetDispatcher(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		protected void NotifyPropertyChanged(String propertyName)
		{
			// The local copy keeps a handler removed on another thread from turning null between
			// the check and the call.
			PropertyChangedEventHandler localPropertyChanged = PropertyChanged;
			if (localPropertyChanged != null)
			{
				if (dispatcher.Thread == Thread.CurrentThread)
				{
					localPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
				else
				{
					// Other threads queue the event at DataBind priority, so it fires after this
					// method returns.
					dispatcher.BeginInvoke(DispatcherPriority.DataBind,
						new ThreadStart(
							delegate()
							{
								localPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
							}));
				}
			}
		}


		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		/// <summary>
		/// Defaults to the dispatcher of the thread that constructs the object.
		/// </summary>
		Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
	}
}
