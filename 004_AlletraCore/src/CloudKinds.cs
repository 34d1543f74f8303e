using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>What happened to the session, as CloudClient tells its listeners.</summary>
public enum AuthEvent { InitialSession, SignedIn, SignedOut, TokenRefreshed, UserUpdated }

/// <summary>A team role in the server's lower-case names; least access first, so an unknown role reads as Viewer.</summary>
[JsonConverter(typeof(LowerEnumConverter<TeamRole>))]
public enum TeamRole { Viewer, Member, Admin, Owner }

/// <summary>Who a share link is for; stored as its visibility.</summary>
[JsonConverter(typeof(LowerEnumConverter<LinkKind>))]
public enum LinkKind { Review, Private, Public }

/// <summary>When a new link stops working; the value is the day count.</summary>
public enum LinkExpiry { Never = 0, Day = 1, Week = 7, Month = 30 }

/// <summary>Where a team project stands in review.</summary>
[JsonConverter(typeof(LowerEnumConverter<ProjectStatus>))]
public enum ProjectStatus { Draft, Review, Approved }
