using System.Globalization;
using System.Text.Json.Serialization;

namespace TalkExplorer.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgreementStatus { Pending, Done, Rejected, Missed }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgreementSource { Telegram, Whatsapp, Viber, Other }

/// <summary>
/// A promise found in a messenger chat, in the shape the server's agreement endpoints use.
/// </summary>
public class Agreement
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public string GivenTo { get; set; } = "";
    public AgreementSource Source { get; set; } = AgreementSource.Other;
    public AgreementStatus Status { get; set; } = AgreementStatus.Pending;
    /// <summary>ISO-8601 UTC as the server sends it; null or empty when there is no deadline.</summary>
    public string? DueDate { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public string? ScreenshotId { get; set; }

    /// <summary>DueDate as a UTC time; null when it is empty or cannot be parsed.</summary>
    [JsonIgnore]
    public DateTime? DueDateTime =>
        DateTime.TryParse(DueDate, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var due) ? due : null;

    [JsonIgnore]
    public bool IsOverdue => Status == AgreementStatus.Pending && DueDateTime < DateTime.UtcNow;
}

public class AgreementMetadata
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int Limit { get; set; }
}

/// <summary>Body of GET /agreements/current-list.</summary>
public class AgreementsListResponse
{
    public List<Agreement>? Data { get; set; }
    public AgreementMetadata? Metadata { get; set; }
}
