/*
 * Immutable record of one notification-center entry: an identifier, subject, body and send time,
 * fixed at construction and shown in the debugger as identifier and subject.
 */
using System;
using System.Diagnostics;

namespace WinClient.Models
{
	[DebuggerDisplay("{MessageId} | {Subject}")]
	public class NotificationCenterItem
	{

		public NotificationCenterItem(string messageId, string subject, string body, DateTime sentAt)
		{
			MessageId = messageId;
			Subject = subject;
			Body = body;
			SentAt = sentAt;
		}

		public string MessageId { get; }

		public string Subject { get; }

		public string Body { get; }

		public DateTime SentAt { get; }
	}
}
