/*
 * Keeps one signed-in user in static state and checks every rights question against the database.
 * Initialize creates the four tables, and CreateFirstAdmin runs once while HasUsers is false.
 * Login checks the lock-out row and the PBKDF2 hash, then fills current and currentPermissions.
 * Can and IsAdmin re-read session_version on each call. StaffChange and ChangeOwnPassword raise
 * that version, so the affected session ends at its next check. Every operation opens its own
 * short connection, and Record appends to auth_events only after the change it describes has been
 * written.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye.Services;

/// <summary>
/// Users, rights, the signed-in session and the operations/security log, kept apart from the
/// commercial data in users_auth.db. Passwords are PBKDF2-SHA256 hashes with their own salt, as
/// RecoveryService writes them. The administrator holds every right; staff hold what an admin sets.
/// A change of rights, a disabled account or a new password raises session_version, which ends
/// every session opened before it.
/// </summary>
internal static class AuthService
{
    /// <summary>
    /// Snapshot taken at login. SessionVersion is the value compared with the database on each
    /// rights check, and Name is the display name written as actor in the log.
    /// </summary>
    internal sealed record UserSession(int Id, string Username, string Name, string Role, long SessionVersion);
    /// <summary>
    /// Row shape for the user list. LastLogin is preformatted local text and is empty when no login
    /// was logged.
    /// </summary>
    internal sealed class UserEntry
    {
        public int Id { get; init; }
        public string Username { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Role { get; init; } = "";
        public bool Active { get; init; }
        public string ActiveText => Active ? "AKTİF" : "PASİF";
        public string LastLogin { get; init; } = "";
    }
    /// <summary>
    /// One auth_events row. CreatedAt is read back as UTC and When shows it in local time; Actor
    /// and Target are display aliases of ActorName and Detail.
    /// </summary>
    internal sealed record SecurityEvent(DateTime CreatedAt, string ActorName, string Action, string Detail, long? SaleNo)
    {
        public string When => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        public string Actor => ActorName;
        public string Target => Detail;
    }

    /// <summary>
    /// The only rights that can be stored or take effect. WritePermissions and
    /// GetEffectivePermissions drop any other key, and an admin session gets exactly this list.
    /// </summary>
    internal static readonly string[] PermissionKeys = ["CARİ", "COLLECTION", "SALES", "BHS", "DISCOUNT", "REFUND", "PRICE_VIEW", "STOCK", "STOCK_ADJUST", "PRODUCT_EDIT", "PURCHASE_INVOICE", "PURCHASE_IMPORT", "PURCHASE_RETURN", "PURCHASE_REPORT", "REPORTS", "EXPORT", "CASH_MANAGE", "SETTINGS", "DEVICE_SETTINGS", "THEME_SETTINGS"];
    /// <summary>
    /// Display names for the keys; PermissionName falls back to the key itself for anything not
    /// listed here.
    /// </summary>
    static readonly Dictionary<string, string> PermissionNames = new()
    {
        ["CARİ"] = "Cari hesaplar", ["COLLECTION"] = "Tahsilat / ödeme", ["SALES"] = "Barkodlu satış", ["BHS"] = "Hızlı satış (BHS)",
        ["DISCOUNT"] = "İskonto", ["REFUND"] = "Satış iadesi", ["PRICE_VIEW"] = "Fiyat gör", ["STOCK"] = "Stok görüntüleme",
        ["STOCK_ADJUST"] = "Stok düzeltme", ["PRODUCT_EDIT"] = "Ürün ekleme / düzenleme", ["PURCHASE_INVOICE"] = "Alış faturası",
        ["PURCHASE_IMPORT"] = "Tedarikçi belgesi aktarma", ["PURCHASE_RETURN"] = "Alış iadesi", ["PURCHASE_REPORT"] = "Alış raporları",
        ["REPORTS"] = "Raporlar", ["EXPORT"] = "Dışa aktarma", ["CASH_MANAGE"] = "Kasa işlemleri", ["SETTINGS"] = "Ayarlar",
        ["DEVICE_SETTINGS"] = "Cihaz ayarları", ["THEME_SETTINGS"] = "Tema ayarları"
    };
    /// <summary>
    /// Iterations goes into every new hash row. MaxFailures is the consecutive failure count at
    /// which a name is blocked.
    /// </summary>
    const int Iterations = 210000, MaxFailures = 5;
    static readonly TimeSpan BlockTime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Static, so the whole process shares one session. currentPermissions is fixed at login and is
    /// only consulted together with SessionIsActive.
    /// </summary>
    static UserSession? current;
    static HashSet<string> currentPermissions = new(StringComparer.Ordinal);

    static string DbPath => Path.Combine(DataLocations.DataDir, "users_auth.db");
    /// <summary>
    /// Each caller gets a fresh connection and disposes it. The data folder is created first so
    /// that ReadWriteCreate can make the file on first use.
    /// </summary>
    static SqliteConnection Open()
    {
        Directory.CreateDirectory(DataLocations.DataDir);
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        c.Open();
        return c;
    }
    /// <summary>
    /// Binds the named parameters in order; a null value is bound as DBNull so SQLite stores NULL.
    /// </summary>
    static SqliteCommand Command(SqliteConnection c, string sql, params (string Name, object? Value)[] values)
    {
        var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Runs one statement on its own connection, outside any transaction a caller may hold, and
    /// returns the affected row count.
    /// </summary>
    static int Exec(string sql, params (string, object?)[] values) { using var c = Open(); using var cmd = Command(c, sql, values); return cmd.ExecuteNonQuery(); }

    /// <summary>
    /// Must run before any other member, because every query assumes these tables. Usernames
    /// compare case-insensitively both for accounts and for lock-out rows, and the role CHECK
    /// allows only ADMIN or PERSONEL.
    /// </summary>
    internal static void Initialize()
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS auth_users(id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE COLLATE NOCASE, display_name TEXT NOT NULL,
  role TEXT NOT NULL CHECK(role IN ('ADMIN','PERSONEL')), salt BLOB NOT NULL, password_hash BLOB NOT NULL, iterations INTEGER NOT NULL,
  active INTEGER NOT NULL DEFAULT 1, session_version INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL DEFAULT(datetime('now')));
CREATE TABLE IF NOT EXISTS auth_permissions(user_id INTEGER NOT NULL REFERENCES auth_users(id) ON DELETE CASCADE, permission TEXT NOT NULL, PRIMARY KEY(user_id, permission));
CREATE TABLE IF NOT EXISTS auth_login_attempts(username TEXT PRIMARY KEY COLLATE NOCASE, failures INTEGER NOT NULL, blocked_until TEXT);
CREATE TABLE IF NOT EXISTS auth_events(id INTEGER PRIMARY KEY AUTOINCREMENT, created_at TEXT NOT NULL, actor TEXT NOT NULL, action TEXT NOT NULL, detail TEXT NOT NULL, sale_no INTEGER);
""";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// True once any account exists, whether active or not.
    /// </summary>
    internal static bool HasUsers() { using var c = Open(); using var cmd = Command(c, "SELECT COUNT(*) FROM auth_users"); return Convert.ToInt64(cmd.ExecuteScalar()) > 0; }

    /// <summary>
    /// Makes a fresh 16-byte random salt on every call and a 32-byte SHA-256 output. The iteration
    /// count is stored with the row, so Login and ChangeOwnPassword verify with the count the hash
    /// was made with.
    /// </summary>
    static (byte[] Salt, byte[] Hash) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32));
    }
    /// <summary>
    /// Length is checked without trimming, so spaces count toward it.
    /// </summary>
    static void RequirePassword(string password) { if (password.Length < 1 || password.Length > 256) throw new ArgumentException("Şifre 1–256 karakter arasında olmalı."); }
    /// <summary>
    /// Null becomes empty and surrounding spaces are removed; the trimmed result must be 1 to 64
    /// characters.
    /// </summary>
    static string CleanUsername(string username)
    {
        var clean = (username ?? "").Trim();
        if (clean.Length is < 1 or > 64) throw new ArgumentException("Kullanıcı adı 1–64 karakter olmalı.");
        return clean;
    }

    /// <summary>
    /// Needs no sign-in, because it only succeeds while no account exists.
    /// </summary>
    internal static void CreateFirstAdmin(string username, string password)
    {
        var name = CleanUsername(username); RequirePassword(password);
        var (salt, hash) = HashPassword(password);
        using var c = Open(); using var tx = c.BeginTransaction();
        // The count runs inside the same transaction as the insert. A call made once any account
        // exists throws instead of adding a second admin.
        using (var count = Command(c, "SELECT COUNT(*) FROM auth_users")) { count.Transaction = tx; if (Convert.ToInt64(count.ExecuteScalar()) > 0) throw new InvalidOperationException("Yönetici hesabı zaten oluşturulmuş."); }
        // The username doubles as the display name.
        using (var insert = Command(c, "INSERT INTO auth_users(username,display_name,role,salt,password_hash,iterations) VALUES(@u,@u,'ADMIN',@s,@h,@i)", ("@u", name), ("@s", salt), ("@h", hash), ("@i", Iterations))) { insert.Transaction = tx; insert.ExecuteNonQuery(); }
        tx.Commit();
        // The new admin is logged as its own actor, since no one is signed in yet.
        Record(name, "YONETICI_OLUSTURULDU", name);
    }

    /// <summary>
    /// Returns zero when the name has no row, no block time, or a block that has already passed.
    /// </summary>
    internal static TimeSpan LoginBlockRemaining(string username)
    {
        using var c = Open(); using var cmd = Command(c, "SELECT blocked_until FROM auth_login_attempts WHERE username=@u", ("@u", (username ?? "").Trim()));
        // blocked_until is stored as round-trip UTC text, so RoundtripKind yields a UTC DateTime
        // comparable with UtcNow. With 90 seconds left the result is 00:01:30.
        return cmd.ExecuteScalar() is string text && DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var until) && until > DateTime.UtcNow ? until - DateTime.UtcNow : TimeSpan.Zero;
    }

    /// <summary>
    /// A blocked name is refused without checking the password. The fifth failure in a row blocks
    /// the name for five minutes; a success clears the count.
    /// </summary>
    internal static bool Login(string username, string password)
    {
        var name = (username ?? "").Trim();
        // An empty name is refused without touching the attempt table or the log.
        if (name.Length == 0 || LoginBlockRemaining(name) > TimeSpan.Zero) return false;
        using var c = Open();
        UserSession? found = null;
        // Disabled accounts are not found, so they fail exactly like a wrong password and count
        // toward the block.
        using (var cmd = Command(c, "SELECT id,username,display_name,role,salt,password_hash,iterations,session_version FROM auth_users WHERE username=@u AND active=1", ("@u", name)))
        using (var r = cmd.ExecuteReader())
            if (r.Read())
            {
                // Rehashes with the stored salt and iteration count; a null password is treated as
                // empty.
                var hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", (byte[])r["salt"], r.GetInt32(6), HashAlgorithmName.SHA256, 32);
                // Compares the two 32-byte hashes in constant time.
                if (CryptographicOperations.FixedTimeEquals(hash, (byte[])r["password_hash"]))
                    found = new UserSession(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(7));
            }
        if (found is null)
        {
            // Unknown names get a row too. The fourth failure leaves failures at 4 and
            // blocked_until NULL; the fifth sees 4+1 >= 5 and stores now plus five minutes. The
            // count keeps rising, so after that every failure sets a fresh five-minute block until
            // a success deletes the row.
            using var fail = Command(c, "INSERT INTO auth_login_attempts(username,failures,blocked_until) VALUES(@u,1,NULL) ON CONFLICT(username) DO UPDATE SET failures=failures+1, blocked_until=CASE WHEN failures+1>=@max THEN @until ELSE NULL END",
                ("@u", name), ("@max", MaxFailures), ("@until", DateTime.UtcNow.Add(BlockTime).ToString("o")));
            fail.ExecuteNonQuery();
            // The attempted name is logged as the actor, since there is no session.
            Record(name, "GIRIS_BASARISIZ", name);
            return false;
        }
        // Deleting the row resets the failure count to zero.
        using (var clear = Command(c, "DELETE FROM auth_login_attempts WHERE username=@u", ("@u", name))) clear.ExecuteNonQuery();
        current = found;
        // Admins get every known key without reading auth_permissions; staff get their stored
        // rights filtered to PermissionKeys.
        currentPermissions = found.Role == "ADMIN" ? new(PermissionKeys, StringComparer.Ordinal) : GetEffectivePermissions(found.Id);
        // detail holds the username, which ListUsers matches to show the last login.
        Record(found.Name, "GIRIS", found.Username);
        return true;
    }

    /// <summary>
    /// Logs only when someone was signed in; the static state is cleared either way.
    /// </summary>
    internal static void Logout()
    {
        if (current is { } user) Record(user.Name, "CIKIS", user.Username);
        current = null; currentPermissions = new(StringComparer.Ordinal);
    }

    internal static UserSession? CurrentUser => current;
    /// <summary>
    /// Needs both the ADMIN role from login and a session that is still valid in the database.
    /// </summary>
    internal static bool IsAdmin => current?.Role == "ADMIN" && SessionIsActive();

    /// <summary>The account must still be active with the session_version it signed in with.</summary>
    internal static bool SessionIsActive()
    {
        if (current is not { } user) return false;
        try
        {
            // Runs one query per call, so rights checks always see disabled accounts and raised
            // versions. A deleted or disabled user returns no row and counts as ended, as does any
            // SQLite error.
            using var c = Open(); using var cmd = Command(c, "SELECT session_version FROM auth_users WHERE id=@id AND active=1", ("@id", user.Id));
            return cmd.ExecuteScalar() is long version && version == user.SessionVersion;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// The in-memory set is checked first, so a missing right returns false without a query.
    /// </summary>
    internal static bool Can(string permission) => current is not null && currentPermissions.Contains(permission) && SessionIsActive();

    internal static void RequireAdmin()
    {
        // An ended session fails here in the same way as a staff role.
        if (!IsAdmin) throw new UnauthorizedAccessException("Bu işlem için yönetici yetkisi gerekir veya oturumunuz sona erdi.");
    }

    internal static string PermissionName(string key) => PermissionNames.TryGetValue(key, out var name) ? name : key;

    internal static List<UserEntry> ListUsers()
    {
        // The correlated subquery takes the newest GIRIS event whose detail is this username. MAX
        // works on the text because every created_at is written in the same UTC round-trip format,
        // which sorts by time. ADMIN rows list before PERSONEL.
        using var c = Open(); using var cmd = Command(c, "SELECT id,username,display_name,role,active,(SELECT MAX(created_at) FROM auth_events WHERE action='GIRIS' AND detail=auth_users.username) FROM auth_users ORDER BY role, username");
        using var r = cmd.ExecuteReader(); var list = new List<UserEntry>();
        while (r.Read()) list.Add(new UserEntry { Id = r.GetInt32(0), Username = r.GetString(1), DisplayName = r.GetString(2), Role = r.GetString(3), Active = r.GetInt64(4) == 1,
            LastLogin = r.IsDBNull(5) ? "" : DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd.MM.yyyy HH:mm") });
        return list;
    }

    /// <summary>The rights stored for a user, including old keys no longer in PermissionKeys.</summary>
    internal static string[] GetPermissions(int userId)
    {
        using var c = Open(); using var cmd = Command(c, "SELECT permission FROM auth_permissions WHERE user_id=@id ORDER BY permission", ("@id", userId));
        using var r = cmd.ExecuteReader(); var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list.ToArray();
    }

    /// <summary>
    /// Drops unknown keys, so a key removed from PermissionKeys no longer takes effect even while
    /// it is still stored.
    /// </summary>
    internal static HashSet<string> GetEffectivePermissions(int userId) =>
        new(GetPermissions(userId).Where(PermissionKeys.Contains), StringComparer.Ordinal);

    /// <summary>
    /// Guard for every staff change. It throws when the id is unknown or the row is an admin,
    /// before anything is written.
    /// </summary>
    static UserEntry Staff(SqliteConnection c, SqliteTransaction tx, int userId)
    {
        using var cmd = Command(c, "SELECT role FROM auth_users WHERE id=@id", ("@id", userId)); cmd.Transaction = tx;
        if (cmd.ExecuteScalar() is not string role) throw new InvalidOperationException("Kullanıcı bulunamadı.");
        if (role != "PERSONEL") throw new InvalidOperationException("Yönetici hesabı bu ekrandan değiştirilemez.");
        return new UserEntry { Id = userId, Role = role };
    }
    /// <summary>
    /// Raising session_version ends any session the user opened before this change.
    /// </summary>
    static void Bump(SqliteConnection c, SqliteTransaction tx, int userId)
    {
        using var cmd = Command(c, "UPDATE auth_users SET session_version=session_version+1 WHERE id=@id", ("@id", userId)); cmd.Transaction = tx; cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A new account needs no version bump, because no session can exist for it yet.
    /// </summary>
    internal static void AddStaff(string username, string displayName, string password, IEnumerable<string> permissions)
    {
        RequireAdmin();
        var name = CleanUsername(username); RequirePassword(password);
        var (salt, hash) = HashPassword(password);
        using var c = Open(); using var tx = c.BeginTransaction();
        // A blank display name falls back to the cleaned username.
        using (var insert = Command(c, "INSERT INTO auth_users(username,display_name,role,salt,password_hash,iterations) VALUES(@u,@d,'PERSONEL',@s,@h,@i)", ("@u", name), ("@d", string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim()), ("@s", salt), ("@h", hash), ("@i", Iterations)))
        { insert.Transaction = tx; try { insert.ExecuteNonQuery(); } catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { throw new InvalidOperationException("Bu kullanıcı adı zaten kayıtlı."); } }
        // last_insert_rowid is per connection, so it returns the id of the insert just done on c.
        using var id = Command(c, "SELECT last_insert_rowid()"); id.Transaction = tx;
        WritePermissions(c, tx, Convert.ToInt32(id.ExecuteScalar()), permissions);
        tx.Commit();
        // The actor is the signed-in admin that RequireAdmin has just checked.
        Record(current!.Name, "PERSONEL_EKLENDI", name);
    }
    /// <summary>
    /// Replaces the whole set: old rows go, then each distinct known key is inserted once. An empty
    /// list leaves the user with no rights.
    /// </summary>
    static void WritePermissions(SqliteConnection c, SqliteTransaction tx, int userId, IEnumerable<string> permissions)
    {
        using (var del = Command(c, "DELETE FROM auth_permissions WHERE user_id=@id", ("@id", userId))) { del.Transaction = tx; del.ExecuteNonQuery(); }
        foreach (var key in permissions.Where(PermissionKeys.Contains).Distinct())
        { using var add = Command(c, "INSERT INTO auth_permissions(user_id,permission) VALUES(@id,@p)", ("@id", userId), ("@p", key)); add.Transaction = tx; add.ExecuteNonQuery(); }
    }

    /// <summary>
    /// The version bump in StaffChange ends the staff member's session, so the new rights apply
    /// from their next login.
    /// </summary>
    internal static void SetPermissions(int userId, IEnumerable<string> permissions) =>
        StaffChange(userId, "YETKI_DEGISTI", (c, tx) => WritePermissions(c, tx, userId, permissions));
    /// <summary>
    /// Disabling also raises the version, and after that Login no longer finds the account.
    /// </summary>
    internal static void SetActive(int userId, bool active) =>
        StaffChange(userId, active ? "PERSONEL_AKTIF" : "PERSONEL_PASIF", (c, tx) => { using var cmd = Command(c, "UPDATE auth_users SET active=@a WHERE id=@id", ("@a", active ? 1 : 0), ("@id", userId)); cmd.Transaction = tx; cmd.ExecuteNonQuery(); });
    /// <summary>
    /// The password is validated and hashed before the transaction opens, so a bad length fails
    /// without touching the database.
    /// </summary>
    internal static void ResetStaffPassword(int userId, string password)
    {
        RequirePassword(password);
        var (salt, hash) = HashPassword(password);
        StaffChange(userId, "SIFRE_SIFIRLANDI", (c, tx) => { using var cmd = Command(c, "UPDATE auth_users SET salt=@s,password_hash=@h,iterations=@i WHERE id=@id", ("@s", salt), ("@h", hash), ("@i", Iterations), ("@id", userId)); cmd.Transaction = tx; cmd.ExecuteNonQuery(); });
    }
    /// <summary>
    /// Removes the rights rows before the user row, in the same transaction.
    /// </summary>
    internal static void DeleteStaff(int userId) =>
        StaffChange(userId, "PERSONEL_SILINDI", (c, tx) => { foreach (var sql in new[] { "DELETE FROM auth_permissions WHERE user_id=@id", "DELETE FROM auth_users WHERE id=@id" }) { using var cmd = Command(c, sql, ("@id", userId)); cmd.Transaction = tx; cmd.ExecuteNonQuery(); } });
    /// <summary>
    /// Order matters: the admin check comes first. The staff guard, the version bump and the change
    /// then run in one transaction, so a throw anywhere leaves nothing changed. The log line is
    /// written only after the commit.
    /// </summary>
    static void StaffChange(int userId, string action, Action<SqliteConnection, SqliteTransaction> change)
    {
        RequireAdmin();
        using var c = Open(); using var tx = c.BeginTransaction();
        Staff(c, tx, userId); Bump(c, tx, userId); change(c, tx);
        tx.Commit();
        Record(current!.Name, action, "Kullanıcı #" + userId);
    }

    /// <summary>Checks the old password, then stores the new one and ends the current session.</summary>
    internal static void ChangeOwnPassword(string oldPassword, string newPassword)
    {
        // The caller's session must still be valid before the old password is even checked.
        if (current is not { } user || !SessionIsActive()) throw new UnauthorizedAccessException("Oturumunuz sona erdi. Lütfen yeniden giriş yapın.");
        RequirePassword(newPassword);
        using var c = Open();
        using (var cmd = Command(c, "SELECT salt,password_hash,iterations FROM auth_users WHERE id=@id", ("@id", user.Id)))
        using (var r = cmd.ExecuteReader())
        {
            // Throws the same message whether the row is gone or the old password is wrong.
            if (!r.Read() || !CryptographicOperations.FixedTimeEquals(Rfc2898DeriveBytes.Pbkdf2(oldPassword ?? "", (byte[])r["salt"], r.GetInt32(2), HashAlgorithmName.SHA256, 32), (byte[])r["password_hash"]))
                throw new UnauthorizedAccessException("Mevcut şifre hatalı.");
        }
        var (salt, hash) = HashPassword(newPassword);
        // The version bump ends the caller's own session too, so the next Can or IsAdmin returns
        // false and a new login is needed.
        using (var up = Command(c, "UPDATE auth_users SET salt=@s,password_hash=@h,iterations=@i,session_version=session_version+1 WHERE id=@id", ("@s", salt), ("@h", hash), ("@i", Iterations), ("@id", user.Id))) up.ExecuteNonQuery();
        Record(user.Name, "SIFRE_DEGISTI", user.Username);
    }

    /// <summary>
    /// Checks that the two new entries match first, then turns the expected failures into a
    /// message; other exception types still propagate.
    /// </summary>
    internal static (bool Ok, string Message) ChangePassword(string oldPassword, string newPassword, string repeat)
    {
        if (newPassword != repeat) return (false, "Yeni şifreler eşleşmiyor.");
        try { ChangeOwnPassword(oldPassword, newPassword); return (true, "Şifreniz değiştirildi. Güvenlik için yeniden giriş yapacaksınız."); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or ArgumentException or SqliteException) { return (false, ex.Message); }
    }

    /// <summary>
    /// Matches a receipt reference such as "Fiş #42" or "Fis#42", with dotted or dotless i and
    /// either s, and captures the digits.
    /// </summary>
    static readonly Regex SaleNumber = new(@"F[iı][sş]\s*#\s*(\d+)", RegexOptions.CultureInvariant);
    static void Record(string actor, string action, string detail)
    {
        // The first match in detail fills sale_no, so "İade Fiş # 17" gives 17. With no match,
        // sale_no is NULL.
        var sale = SaleNumber.Match(detail);
        Exec("INSERT INTO auth_events(created_at,actor,action,detail,sale_no) VALUES(@t,@a,@x,@d,@s)",
            ("@t", DateTime.UtcNow.ToString("o")), ("@a", actor), ("@x", action), ("@d", detail), ("@s", sale.Success ? long.Parse(sale.Groups[1].Value) : null));
    }

    /// <summary>Writes an operation of the signed-in user to the log; a failure to log never stops the work.</summary>
    internal static bool TryRecordOperation(string action, string detail)
    {
        // Any failure, including a database error, is caught and reported as false. With no one
        // signed in, the actor is "Sistem".
        try { Record(current?.Name ?? "Sistem", action, detail ?? ""); return true; }
        catch (Exception) { return false; }
    }

    internal static List<SecurityEvent> RecentSecurityEvents()
    {
        // Newest first by insertion id, capped at the latest 1000 events.
        using var c = Open(); using var cmd = Command(c, "SELECT created_at,actor,action,detail,sale_no FROM auth_events ORDER BY id DESC LIMIT 1000");
        using var r = cmd.ExecuteReader(); var list = new List<SecurityEvent>();
        while (r.Read())
            list.Add(new SecurityEvent(DateTime.Parse(r.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind), r.GetString(1), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetInt64(4)));
        return list;
    }
}
