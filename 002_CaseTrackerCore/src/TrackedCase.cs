using System.Text.Json;
using System.Text.Json.Serialization;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public sealed class TrackedCase
{
 public Guid Id{get;set;}=Guid.NewGuid();
 public string Scope{get;set;}="local";
 public string Title{get;set;}="";public string Url{get;set;}="";public CanonicalCase Data{get;set;}=new();
 /// <summary>One of <see cref="Core.MonitoringMode"/>; the app labels them in PortfolioLabels.Modes.</summary>
 public int MonitoringMode{get;set;}=2;
 public DateTimeOffset? LastAttemptAt{get;set;}
 public DateTimeOffset? LastSuccessAt{get;set;}
 public DateTimeOffset? ImportedAt{get;set;}
 public DateTimeOffset? AddedAt{get;set;}
 public string? LastError{get;set;}
 public string? SnapshotReadError{get;set;}
 public string? ServerSnapshotJson{get;set;}
 /// <summary>
 /// -1 means the case has not yet been given a server sequence number; a successful save then
 /// queues an upload for soltedex scopes.
 /// </summary>
 public long ServerUsn{get;set;}=-1;
 public List<JsonElement> ServerTracks{get;set;}=[];
 public bool ServerTracksIncluded{get;set;}
 /// <summary>
 /// Not serialised; a snapshot read error takes precedence over the last check error when shown.
 /// </summary>
 [JsonIgnore]public string? DisplayError=>SnapshotReadError??LastError;
 public bool Hidden{get;set;}
}

/// <summary>Values of <see cref="TrackedCase.MonitoringMode"/>: 0 a new finding, 1 in work, 2 watched, 3 archive.</summary>
public static class MonitoringMode
{
 /// <summary>Watched: the mode of a card added on this computer.</summary>
 public const int Local=2;
 public const int Archived=3;
 /// <summary>An archived card is no longer checked.</summary>
 public const int Paused=Archived;
}
