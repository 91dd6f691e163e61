using System;
using System.Diagnostics;

namespace WinClient.Models
{
	/// <summary>
	/// Immutable record of one service notification.
	/// </summary>
	[DebuggerDisplay("{MessageId} | {Subject}")]
	public class NotificationCenterItem
	{

		public NotificationCenterItem(string messageId, string subject, string body, DateTime expireTime)
		{
			MessageId = messageId;
			Subject = subject;
			Body = body;
			ExpireTime = expireTime;
		}

		public string MessageId { get; }

		public string Subject { get; }

		public string Body { get; }

		public DateTime ExpireTime { get; }
	}
}
