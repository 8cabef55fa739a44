using System;
using System.Collections;

namespace Novell.Directory.Ldap
{
	class MessageVector:ArrayList
	{
		virtual internal System.Object[] ObjectArray
		{
			get
			{
				lock(this)
				{
					System.Object[] obj = new object[Count];
					Array.Copy(ToArray(), 0, obj, 0, Count);
					for (int i = 0; i < Count; i++)
						this[i] = null;
					Clear();
					return obj;
				}
			}
			
		}
		
		/// <summary> This is the only way to access elements in the Vector that does not
		/// remove them; since this is done internally to find the message
		/// returned from a thread that has completed this provides the ability
		/// to search the collection without the elements being moved or deleted.
		///
		/// </summary>
		/// <param name="msgId">msgId to search for on the list
		/// </param>
		/// <returns> message with the msgId
		/// </returns>
		/// <exception>  FieldAccessException
		/// </exception>
		
		internal Message findMessageById(int msgId)
		{
			// Search runs under the same lock as ObjectArray, and the first element whose
			// MessageID matches is returned.
			lock(this)
			{
				Message list = null;
				for (int i = 0; i < Count; i++)
				{
					// A null element ends the search with FieldAccessException, even when a later
					// element would match.
					if ((list = (Message) this[i]) == null)
						throw new System.FieldAccessException();
					if (list.MessageID == msgId)
						return list;
				}
				// Not found, including on an empty list, is reported by exception and never by a
				// null return.
				throw new System.FieldAccessException();
			}
		}
		
		internal MessageVector(int cap, int incr):base(cap)
		{
		}
	}
}
