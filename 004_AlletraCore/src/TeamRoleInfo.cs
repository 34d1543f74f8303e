namespace Alletra.Core;

/// What a role may do, in one place so the whole program agrees. These mirror
/// the server's - the SQL functions and the policies are the ones that are
/// enforced; this is what the program shows and offers.
public static class TeamRoleInfo
{
    /// <summary>
    /// Any value that is not Owner, Admin or Member, including an undefined one, is shown as
    /// Viewer.
    /// </summary>
    public static string Title(this TeamRole r) => r switch
    {
        TeamRole.Owner => "Owner",
        TeamRole.Admin => "Admin",
        TeamRole.Member => "Member",
        _ => "Viewer"
    };

    /// Edits the work - projects, runs, comments, the board.
    public static bool CanEdit(this TeamRole r) => r != TeamRole.Viewer;

    /// Manages people.
    public static bool CanManage(this TeamRole r) => r is TeamRole.Admin or TeamRole.Owner;

    public static string Blurb(this TeamRole r) => r switch
    {
        TeamRole.Owner => "Owns the workspace",
        TeamRole.Admin => "Edits and manages people",
        TeamRole.Member => "Edits projects",
        _ => "Watches and comments"
    };

    /// The value the server's enum is named with.
    public static string Raw(this TeamRole r) => r.ToString().ToLowerInvariant();
}
