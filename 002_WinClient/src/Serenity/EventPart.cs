/*
 * JSON model of a backend notification event, bound with Newtonsoft attributes. The actions list
 * is exposed as read-only flags for the skip, out-traffic, out-period, password-reset and
 * connection-limit actions. Each flag is excluded from serialization and is recomputed on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace WinClient.Serenity;

public class EventPart
{
    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("body")]
    public string Body { get; set; }

    [JsonProperty("slug")]
    public string Slug { get; set; }

    [JsonProperty("created_at")]
    public string CreatedAt { get; set; }

    [JsonProperty("expires_at")]
    public string ExpiresAt { get; set; }

    [JsonProperty("sent_at")]
    public DateTime SentAt { get; set; }

    [JsonProperty("priority")]
    public int Priority { get; set; }

    [JsonProperty("subject")] 
    public string Subject { get; set; }

    [JsonProperty("actions")]
    public List<string> Actions { get; set; }

    [JsonProperty("styling")]
    public Styling Styling { get; set; }

    [JsonIgnore]
    public bool Skip => HasAction(Actions, "SKIP");

    [JsonIgnore]
    public bool OutTraffic => HasAction(Actions, "OUT_TRAFFIC");
    
    [JsonIgnore]
    public bool OutPeriod => HasAction(Actions, "OUT_PERIOD");
    
    [JsonIgnore]
    public bool PasswordReset => HasAction(Actions, "PASSRESET");
    
    [JsonIgnore]
    public bool ConnectionLimit => HasAction(Actions, "CONNLIMIT2");
    
    /// <summary>
    /// Matching ignores case, so "skip" and "SKIP" both set Skip. A null list gives false for every
    /// flag instead of throwing.
    /// </summary>
    private static bool HasAction(IEnumerable<string> actions, string actionName)
    {
        if (actions == null)
            return false;

        return actions.Any(i => string.Equals(i, actionName, StringComparison.OrdinalIgnoreCase));
    }      
    
    private static EventPart _empty;
    
    /// <summary>
    /// The empty instance is created on the first read and returned on later reads.
    /// </summary>
    public static EventPart Empty => _empty ?? (_empty = new EventPart());
}
