/*
 * Models an outgoing notification and its parties. NotificationMessage holds subject, body,
 * recipients, sender, status, content type, channel, queue and send times, and a retry count.
 * NotificationAddressee pairs a name with an address. The channel constructor gives a message
 * ready to fill in: empty subject and body, an empty recipient list, plain-text content and Queued
 * status. The parameterless constructor leaves Recipients and Sender null and the enum properties
 * at their defaults, so code using it must set them before reading them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.Notification
{
    public class NotificationMessage : BaseModel
    {
        #region Subject
        private string _subject;
        public string Subject
        {
            get { return this._subject; }
            set { this._subject = value; }
        }
        #endregion Name

        #region Body
        private string _body;
        /// <summary>
        /// Body of the notification
        /// </summary>
        public string Body
        {
            get { return this._body; }
            set { this._body = value; }
        }
        #endregion

        #region Recipients
        /// <summary>
        /// The list is exposed directly: callers add to the same list the message holds, and the
        /// setter replaces it without making a copy.
        /// </summary>
        private List<NotificationAddressee> _recipients;
        public List<NotificationAddressee> Recipients
        {
            get { return this._recipients; } 
            set{this._recipients = value;}
        }
        #endregion

        #region Sender
        private NotificationAddressee _sender;
        public NotificationAddressee Sender
        {
            get { return this._sender; }
            set { this._sender = value; }
        }
        #endregion

        #region Status
        private Status _status;
        public Status Status
        {
            get { return this._status; }
            set { this._status = value; }
        }
        #endregion

        #region ContentType
        private ContentType _contentType;
        public ContentType ContentType
        {
            get { return this._contentType; }
            set { this._contentType = value; }
        }
        #endregion

        #region NotificationChannel
        private NotificationChannel _channel;
        public NotificationChannel Channel
        {
            get { return this._channel; }
            set { this._channel = value; }
        }
        #endregion

        #region QueuedTime
        /// <summary>
        /// Not nullable, so a queue time that was never set reads as DateTime.MinValue, while
        /// SentTime stays null until it is set.
        /// </summary>
        private DateTime _queuedTime;
        public DateTime QueuedTime
        {
            get { return this._queuedTime; }
            set { this._queuedTime = value; }
        }
        #endregion

        #region SentTime
        private DateTime? _sentTime;
        public DateTime? SentTime
        {
            get { return this._sentTime; }
            set { this._sentTime = value; }
        }
        #endregion

        #region RetryAttempts
        /// <summary>
        /// Starts at 0 in both constructors; nothing in this class increments it.
        /// </summary>
        private int _retryAttempts;
        public int RetryAttempts
        {
            get { return this._retryAttempts; }
            set { this._retryAttempts = value; }
        }
        #endregion


        #region Constructors

        public NotificationMessage() {}

        /// <summary>
        /// Sets only the values listed here, leaving Sender, QueuedTime, SentTime and RetryAttempts
        /// at their defaults.
        /// </summary>
        public NotificationMessage(NotificationChannel channel)
        {
            this.Subject = "";
            this.Body = "";
            this.Recipients = new List<NotificationAddressee>();
            // Fully qualified so that the name clearly refers to the enum type, not the property
            // of the same name.
            this.ContentType = Models.Notification.ContentType.PlainText;
            this.Status = Models.Notification.Status.Queued;
            this.Channel = channel;
        }
        #endregion
    }

    public class NotificationAddressee
    {
        #region Name
        private string _name;
        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }
        #endregion

        #region Address
        private string _address;
        public string Address
        {
            get { return this._address; }
            set { this._address = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// This is the only constructor, so every addressee is created with both values. Neither
        /// value is checked for null or format.
        /// </summary>
        public NotificationAddressee(string name, string address)
        {
            this.Name = name;
            this.Address = address;
        }
        #endregion
    }
}
