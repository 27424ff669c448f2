using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

/// <summary>Stamps a record written for the backup server with the signed-in user.</summary>
internal static class BackupServerRecordIdentity
{
    /// <summary>Sets the command's @user parameter, adding it when missing, to the current user name.</summary>
    internal static void AssignCurrentUser(SqliteCommand command)
    {
        var user = AuthService.CurrentUser?.Username ?? throw new InvalidOperationException("Oturum açmış kullanıcı yok.");
        if (command.Parameters.Contains("@user")) command.Parameters["@user"].Value = user;
        else command.Parameters.AddWithValue("@user", user);
    }
}
