/*
 * Subscribes to native device notifications when constructed and turns each notification into a
 * managed event. Connection type 1 creates a Phone and calls its Connect before raising Connect.
 * Type 2 raises Disconnect and type 3 raises Update, each carrying only the UDID pointer. Other
 * types are ignored.
 */
using System;
using imobileDeviceiDevice;
using MK.Plist;
using MK.MobileDevice;

namespace EDSExport.iPhone
{
    public class PhoneManager
    {
	    public class ConnectEventArgs: EventArgs
	    {
		    public Phone Phone;
	    }

	    public class DisconnectEventArgs: EventArgs
	    {
		    public IntPtr Handle;
	    }

	    public class UpdateEventArgs: EventArgs
	    {
		    public IntPtr Handle;
	    }

		public event EventHandler<ConnectEventArgs> Connect;
		public event EventHandler<DisconnectEventArgs> Disconnect;
		public event EventHandler<UpdateEventArgs> Update;

		/// <summary>
		/// Keeps the delegate passed to native code reachable so that the garbage collector does
		/// not reclaim it while notifications can still arrive.
		/// </summary>
		LibiMobileDevice.LibIMDDeviceNotificationCallback _callback;

		public PhoneManager()
		{
			Init();
		}

		/// <summary>
		/// Register callback handler for iOS device relevant events.
		/// </summary>
		void Init()
		{
			_callback = _NotifyCallback;

			IntPtr subscription;
			// The subscription handle is kept only in a local, so this class never uses it
			// afterwards.
			LibiMobileDevice.idevice_event_subscribe(_callback, out subscription);
		}

		/// <summary>
		/// Device connected, disconnected and paired event callback.
		/// </summary>
		/// <param name="eventData">event_data reference.</param>
		internal void _NotifyCallback(ref LibiMobileDevice.idevice_event_t eventData)
		{
			// event type
			switch (eventData.connection_type)
			{
				// connected
				case 1:
				{
					Phone iosDevice = new Phone(eventData.UniqueDeviceID);
					// The result of Connect is not checked, so handlers receive the Phone whether
					// or not setup succeeded.
					iosDevice.Connect();

					Connect?.Invoke(this, new ConnectEventArgs { Phone = iosDevice });
				}
				break;

				// disconnected
				case 2:
					// Disconnect handlers get only the UDID pointer, not the Phone, so they must
					// match it against Phone.Udid themselves.
					Disconnect?.Invoke(this, new DisconnectEventArgs { Handle = eventData.UniqueDeviceID });
					break;

				// paired
				case 3:
					Update?.Invoke(this, new UpdateEventArgs { Handle = eventData.UniqueDeviceID });
					break;
			}
		}
    }
}
