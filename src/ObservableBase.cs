/*
 * Gives subclasses a PropertyChanged event whose handlers can be added and removed from any thread
 * without a lock, plus a helper that raises it.
 */
using System;
using System.ComponentModel;
using System.Threading;

public abstract class ObservableBase : INotifyPropertyChanged
{
	private PropertyChangedEventHandler propertyChangedHandler;

	public event PropertyChangedEventHandler PropertyChanged
	{
		// A compare-and-swap loop: it combines the handler into a snapshot and retries if another
		// thread replaced the delegate in between, so no concurrent add or remove is lost.
		add
		{
			PropertyChangedEventHandler propertyChangedEventHandler = propertyChangedHandler;
			while (true)
			{
				PropertyChangedEventHandler propertyChangedEventHandler2 = propertyChangedEventHandler;
				PropertyChangedEventHandler propertyChangedEventHandler3 = (PropertyChangedEventHandler)Delegate.Combine(propertyChangedEventHandler2, value);
				propertyChangedEventHandler = Interlocked.CompareExchange(ref propertyChangedHandler, propertyChangedEventHandler3, propertyChangedEventHandler2);
				if ((object)propertyChangedEventHandler == propertyChangedEventHandler2)
				{
					break;
				}
			}
		}
		remove
		{
			PropertyChangedEventHandler propertyChangedEventHandler = propertyChangedHandler;
			while (true)
			{
				PropertyChangedEventHandler propertyChangedEventHandler2 = propertyChangedEventHandler;
				PropertyChangedEventHandler propertyChangedEventHandler3 = (PropertyChangedEventHandler)Delegate.Remove(propertyChangedEventHandler2, value);
				propertyChangedEventHandler = Interlocked.CompareExchange(ref propertyChangedHandler, propertyChangedEventHandler3, propertyChangedEventHandler2);
				if ((object)propertyChangedEventHandler == propertyChangedEventHandler2)
				{
					break;
				}
			}
		}
	}

	protected void OnPropertyChanged(string propertyName)
	{
		// The delegate is read only once, so a handler removed concurrently cannot turn this call
		// into a null dereference.
		propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
