/*
 * Event data carrying an unread-message count, user and new-message flag.
 */
using System;

namespace PocApplication
{
    public class UnreadMessageCountChangedEventArgs: EventArgs
	{
		public int NUnread { get; set; }
        public string User { get; set; }
		public bool NewMessages { get; set; }
    }
}
