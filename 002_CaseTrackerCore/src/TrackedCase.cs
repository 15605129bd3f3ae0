using System.Text.Json;
using System.Text.Json.Serialization;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public sealed class TrackedCase
{
 public Guid Id{get;set;}=Guid.NewGuid();
 public string Scope{get;set;}="local";
 public string Title{get;set;}="";public string Url{get;set;}="";public CanonicalCase Data{get;set;}=new();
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
