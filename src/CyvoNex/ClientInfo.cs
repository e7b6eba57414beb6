/*
 * Holds one remote client's callback object and its event subscriptions, and forwards service
 * notifications to that client. Connection-state changes reach the client through
 * ConnectionChangeKickToClient only while it has opted in with RegisterForConnectionEvents. Device
 * events pass through KickNotificationFromService only when the packet's device GUID and event
 * type match the per-device subscription table. UpdateRegisteredDeviceEvents grows or shrinks the
 * EventTypes arrays in that table with the array helpers below. Every outgoing callback catches
 * and traces exceptions, so a failed client call does not propagate into the caller.
 */
using System;
using System.Collections;

using HPServiceCommunicator;
using static HPServiceCommunicator.EventingPacket;
using System.Diagnostics;

namespace CyvoNex
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets remoting callers hold a reference to this instance
	/// instead of a copy.
	/// </summary>
	internal class ClientInfo : MarshalByRefObject
	{
		#region Data Members
		private string _guid;
		private string _url;
		private ServiceCommunicationObjects.ClientCallBackClass _callBackObject;
		/// <summary>
		/// Keys are device GUID strings and values are EventTypes arrays. A value can be null after
		/// all types were removed with a null list; the key then stays but no events are forwarded.
		/// </summary>
		private Hashtable _registeredEventingDevices;
		private bool _isRegisteredForConnectionEvents;
		#endregion

		#region Constructors
		public ClientInfo(string Guid, ServiceCommunicationObjects.ClientCallBackClass CCBC, string URL)
		{
			_guid = Guid;
			_callBackObject = CCBC;
			_url = URL;
			_registeredEventingDevices = new Hashtable();
			this._isRegisteredForConnectionEvents = false;
		}
		#endregion
		#region Properties
		public string ClientGUID
		{
			get{ return _guid; }
		}

		#endregion

		/// <summary>
		/// Calling this again has no further effect, and it always returns true.
		/// </summary>
		public bool RegisterForConnectionEvents()
		{
			bool result = true;
			if(!this._isRegisteredForConnectionEvents)
			{
				this._isRegisteredForConnectionEvents = true;
			}
			return result;
		}
		public bool IsRegisteredForConnectionEvents
		{
			get{ return _isRegisteredForConnectionEvents;}
		}
		/// <summary>
		/// Expects an ArrayList with the device GUID string at index 0 and a ConnectionState at
		/// index 1. Any other shape throws here, outside the try in PassConnectionChangeKick.
		/// </summary>
		public void ConnectionChangeKickToClient(object stateInfo)
		{
			ArrayList aData = (ArrayList) stateInfo;
			string guid = (string) aData[0];
			ServiceCommunicator.ConnectionState cs = (ServiceCommunicator.ConnectionState)aData[1];
			if(this._isRegisteredForConnectionEvents)
			{
				this.PassConnectionChangeKick(guid, cs);
			}
		}
		private void PassConnectionChangeKick(string DeviceGuid, ServiceCommunicator.ConnectionState connectionState)
		{
			try
			{
				this._callBackObject.ConnectionChangeEventKick(DeviceGuid, connectionState);
			}
			catch(Exception e)
			{
				Trace.WriteLine("ClientInfo.PassConnectionChangeKick() exception: " + e.Message);
			}
		}
		public bool UnregisterForConnectionEvents()
		{
			bool result = true;
			if(this._isRegisteredForConnectionEvents)
			{
				this._isRegisteredForConnectionEvents = false;
			}
			return result;
		}

		#region Register/Unregister - Device Events Methods
		/// <summary>
		/// Only the first registration for a GUID is stored and later calls for it are ignored, so
		/// changing the types needs UpdateRegisteredDeviceEvents.
		/// </summary>
		public void RegisterDeviceEvents(string DeviceGUID, 
										ServiceCommunicator.EventTypes[] types)
		{
			if(!_registeredEventingDevices.ContainsKey(DeviceGUID))
			{ 
				_registeredEventingDevices[DeviceGUID] = types;
			}
		}
		/// <summary>
		/// Returns false when the GUID was never registered or when a removal leaves no types, and
		/// true otherwise. With remove set to false, types not found in the stored array are
		/// appended.
		/// </summary>
		public bool UpdateRegisteredDeviceEvents(string DeviceGUID, 
												ServiceCommunicator.EventTypes[] types,
												bool remove)
		{
			bool deviceEventsRegistered = true;
			if(_registeredEventingDevices.ContainsKey(DeviceGUID))
			{
				ServiceCommunicator.EventTypes[] iTypes = (ServiceCommunicator.EventTypes[])_registeredEventingDevices[DeviceGUID];
				if(remove)
				{
					if(types == null)
					{
						// The key is kept with a null value, so IsDeviceRegisteredForEvents still
						// reports true while KickNotificationFromService forwards nothing.
						_registeredEventingDevices[DeviceGUID] = null;
						deviceEventsRegistered = false;
					}
					else
					{
						// tarray starts as the stored array itself, and each removal replaces it
						// with a new array one element shorter, which is then written back to the
						// table.
						Array tarray = iTypes;
						foreach(ServiceCommunicator.EventTypes type in types)
						{
							if(DoesEventTypeExist(type, iTypes))
							{
								this.RemoveTypeFromArray(ref tarray, type, typeof(ServiceCommunicator.EventTypes));
								_registeredEventingDevices[DeviceGUID] = (ServiceCommunicator.EventTypes[])tarray;
							}
                        }
						if(_registeredEventingDevices[DeviceGUID] == null ||
							tarray.Length == 0)
						{
							deviceEventsRegistered = false;
						}
					}
				}
				else
				{
					if(iTypes == null)
					{
						_registeredEventingDevices[DeviceGUID] = types;
					}
					else
					{
						Array tarray = iTypes;
						foreach(ServiceCommunicator.EventTypes type in types)
						{
							if(!DoesEventTypeExist(type, iTypes))
							{
								// Example: stored [A] and types [A,B]. A is skipped as already
								// present, while B grows the array to [A, default] and then fills
								// the last slot, giving [A,B].
								this.GrowArrayByOne(ref tarray, typeof(ServiceCommunicator.EventTypes));
								this.AddEntryToEndOfArray(ref tarray, type);
								_registeredEventingDevices[DeviceGUID] = (ServiceCommunicator.EventTypes[])tarray;
							}
                        }
					}
				}
			}
			else
			{
				deviceEventsRegistered = false;
			}
			return deviceEventsRegistered;
		}
		private bool DoesEventTypeExist(ServiceCommunicator.EventTypes type, Array registeredTypes)
		{
			if(registeredTypes != null && registeredTypes.Length > 0)
			{
				foreach(ServiceCommunicator.EventTypes rtype in registeredTypes)
				{
					if(type == rtype)
					{
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// A null array becomes a one-element array. Otherwise the contents are copied into a new
		/// array one element longer, leaving the last slot at its default for AddEntryToEndOfArray.
		/// </summary>
		protected void GrowArrayByOne(ref Array arrayToGrow, Type arrayType)
		{
			Array tarray = null;
			if(arrayToGrow == null)
			{
				arrayToGrow = Array.CreateInstance(arrayType, 1);
				return;
			}
			tarray = (Array)arrayToGrow.Clone();
			arrayToGrow = Array.CreateInstance(arrayType, arrayToGrow.Length + 1);
			Array.Copy(tarray, arrayToGrow, tarray.Length);
		}
		/// <summary>
		/// Marks only the first match with the sentinel (EventTypes)-1 and then compacts. Example:
		/// removing B from [A,B,C] marks index 1, MoveEmptyEntriesToEnd gives [A,C,-1], and
		/// ReduceEntriesInArrayByOne drops the last slot, giving [A,C].
		/// </summary>
		protected void RemoveTypeFromArray(ref Array arrayToShrink, 
											ServiceCommunicator.EventTypes typeToRemove, 
											Type arrayType)
		{
			if(arrayToShrink != null)
			{
				for(int i = 0; i < arrayToShrink.Length; i++)
				{
					if(arrayToShrink.GetValue(i).Equals(typeToRemove))
					{
						arrayToShrink.SetValue((ServiceCommunicator.EventTypes)(-1), i);
						break;
					}
				}
				this.MoveEmptyEntriesToEnd(ref arrayToShrink, arrayType);
			}
		}
		/// <summary>
		/// A single forward pass swaps the sentinel one place at a time, which carries one sentinel
		/// all the way to the last slot.
		/// </summary>
		private void MoveEmptyEntriesToEnd(ref Array arrayToShrink, Type arrayType)
		{
			for(int i = 0; i < arrayToShrink.Length; i++)
			{
				if((i < arrayToShrink.Length-1) && arrayToShrink.GetValue(i).Equals((ServiceCommunicator.EventTypes)(-1)))
				{
					arrayToShrink.SetValue(arrayToShrink.GetValue(i+1), i);
					arrayToShrink.SetValue((ServiceCommunicator.EventTypes)(-1), (i+1));
				}
			}
			this.ReduceEntriesInArrayByOne(ref arrayToShrink, arrayType);
		}
		/// <summary>
		/// Copies every element except the last into a new array whose length is one less.
		/// </summary>
		private void ReduceEntriesInArrayByOne(ref Array arrayToShrink, Type arrayType)
		{
			Array tarray = Array.CreateInstance(arrayType, arrayToShrink.Length-1);
			int i = 0;
			foreach(object o in  arrayToShrink)
			{
				if(o == null || i == arrayToShrink.Length-1)
				{
					break;
				}
				tarray.SetValue(o, i);
				i++;
			}
			arrayToShrink = tarray;
		}

		/// <summary>
		/// Writes into the last slot, so the array must already have been grown by GrowArrayByOne.
		/// </summary>
		protected void AddEntryToEndOfArray(ref Array arrayToAdd, object itemToAdd)
		{
			arrayToAdd.SetValue(itemToAdd, (arrayToAdd.Length-1));
		}
		public Hashtable RegisteredEventingDevices
		{
			get{ return _registeredEventingDevices; }
		}
		#endregion

		#region Kick to client for device event methods
		/// <summary>
		/// The packet is forwarded at most once, even if its event type appears more than once in
		/// the device's subscription.
		/// </summary>
		public void KickNotificationFromService(object stateInfo)
		{
			SubPacket deviceSubPacket = (SubPacket) stateInfo;
			if(deviceSubPacket != null)
			{
				if(_registeredEventingDevices.ContainsKey(deviceSubPacket.DeviceGuid))
				{
					ServiceCommunicator.EventTypes[] types = (ServiceCommunicator.EventTypes[])
												_registeredEventingDevices[deviceSubPacket.DeviceGuid];
					if(types != null)
					{
						foreach(ServiceCommunicator.EventTypes type in types)
						{
							if(deviceSubPacket.EventType == type)
							{
								EventKick(deviceSubPacket);
								break;
							}
						}
					}
				}
			}
		}
		private void EventKick(SubPacket DeviceSubPacket)
		{
			try
			{
				_callBackObject.EventKick(DeviceSubPacket);
			}
			catch(Exception e)
			{
				Trace.WriteLine("ClientInfo.EventKick() exception: " + e.Message);
			}
		}
		public bool IsDeviceRegisteredForEvents(string DeviceGUID)
		{
			return _registeredEventingDevices.ContainsKey(DeviceGUID);
		}
		/// <summary>
		/// Removing the key stops all forwarding for the device, unlike
		/// UpdateRegisteredDeviceEvents with a null list, which keeps the key.
		/// </summary>
		public void UnregisterDeviceEvents(string DeviceGUID)
		{
			if(_registeredEventingDevices.ContainsKey(DeviceGUID))
			{
				_registeredEventingDevices.Remove(DeviceGUID);
			}
		}
		#endregion

		#region Method to send enumeration list modified notice to client
		/// <summary>
		/// A RemotingException and any other exception are both only traced, so an unreachable
		/// client does not stop the caller.
		/// </summary>
		public void SendEnumerationAddNotice()
		{
			try
			{
				_callBackObject.NotifyClientEnumerationAdd();
			}
			catch(System.Runtime.Remoting.RemotingException re)
			{
				System.Diagnostics.Trace.WriteLine(re.Message);
			}	
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
			}
		}
		public void SendEnumerationRemoveNotice(string[] removed)
		{
			try
			{
				_callBackObject.NotifyClientEnumerationRemove(removed);
			}
			catch(System.Runtime.Remoting.RemotingException re)
			{
				System.Diagnostics.Trace.WriteLine(re.Message);
			}	
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
			}
		}
		#endregion

		#region TerminationNotice methos
		public void SendTerminationNotice()
		{
			try
			{
				_callBackObject.NotifyClientServiceExiting();
			}
			catch(System.Runtime.Remoting.RemotingException re)
			{
				System.Diagnostics.Trace.WriteLine(re.Message);
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
			}
		}
		#endregion

		/// <summary>
		/// Overide the Initialize lifetime service to live forever.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

	}
}
