/*
 * Declares handler signatures for unread message count and web content change events, plus three
 * SQL statement kinds.
 */
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Xml.Serialization;

namespace PocApplication
{
    public delegate void UnreadMessageCountChangedEventHandler(Object sender, UnreadMessageCountChangedEventArgs e);
    public delegate void WebContentChangedEventHandler(Object sender, WebContentChangedEventArgs e);

    public enum SqlStatementType
    {
        /// <summary>
        /// Explicit numbers keep each kind's integer value fixed even if members are reordered.
        /// </summary>
        INSERT = 0
        , UPDATE = 1
        , DELETE = 2
    }
}
