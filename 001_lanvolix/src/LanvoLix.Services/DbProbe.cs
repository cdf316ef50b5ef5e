using Npgsql;
using LanvoLix.Core;

namespace LanvoLix.Services;

/// <summary>Пробное подключение к Postgres ДО запуска миграции: что на этом хосте уже есть.</summary>
public static class DbProbe
{
    /// <summary>
    /// Pooling is off, so every probe opens its own physical connection and closes it on dispose.
    /// The connect and command timeouts are 5 seconds each.
    /// </summary>
    private static string Cs(string host, int port, string user, string password, string db)
        => new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Username = user, Password = password,
            Database = db, Timeout = 5, CommandTimeout = 5, Pooling = false,
            ApplicationName = "lanvolix",
        }.ConnectionString;

    /// <summary>Подключиться и узнать, есть ли на сервере база реестра (тогда info = «уже запускали»).
    /// <paramref name="verifyPassword"/>: дополнительно сверить введённый пароль с хэшем в pg_authid
    /// (<see cref="PgPasswordVerifier.Matches"/>); провал — только если доказано, что пароль не подходит.</summary>
    public static async Task<DbResult> TestAsync(string host, int port, string user, string password,
        string db = "postgres", bool verifyPassword = false)
    {
        try
        {
            await using var c = new NpgsqlConnection(Cs(host, port, user, password, db));
            await c.OpenAsync();

            await using var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = 'scada_registry'", c);
            // This is computed before the password check, so even an "auth" result still reports
            // whether the registry database exists.
            string? info = await cmd.ExecuteScalarAsync() == null ? null : "уже запускали";

            // Only a proven mismatch fails here. An unreadable pg_authid or an undecidable hash
            // lets the probe succeed.
            if (verifyPassword && await PasswordIsWrongAsync(c, user, password))
                return new DbResult(false, "", "auth", "Пароль не подходит для этого пользователя", info);

            return new DbResult(true, c.ServerVersion, "", "", info);
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01")
        {
            return new DbResult(true, "", "", "");
        }
        catch (Exception ex)
        {
            return new DbResult(false, "", ErrorKind(ex), ex.Message);   // includes TimeoutException
        }
    }

    /// <summary>Вид ошибки для мастера: auth (неверный пароль), refused (никто не слушает), timeout; иначе пусто.</summary>
    private static string ErrorKind(Exception ex) => ex switch
    {
        PostgresException { SqlState: "28P01" or "28000" } => "auth",
        TimeoutException or { InnerException: TimeoutException } => "timeout",
        { InnerException: System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.TimedOut } } => "timeout",
        { InnerException: System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused } } => "refused",
        _ => "",
    };

    /// <summary>Сверить `rolpassword` текущего пользователя с паролем, см. <see cref="PgPasswordVerifier.Matches"/>.
    /// true — только если доказано, что пароль не совпадает; pg_authid недоступна → false.</summary>
    private static async Task<bool> PasswordIsWrongAsync(NpgsqlConnection c, string user, string password)
    {
        try
        {
            await using var cmd = new NpgsqlCommand(
                "SELECT rolpassword FROM pg_authid WHERE rolname = current_user", c);
            // Only a false verdict counts as wrong. Any other result, including no stored hash, is
            // not a failure.
            return PgPasswordVerifier.Matches(await cmd.ExecuteScalarAsync() as string, user, password) == false;
        }
        catch (PostgresException)
        {
            // Roles without the rights to read pg_authid land here, and that gives no verdict.
            return false;   // pg_authid недоступна: вердикта нет
        }
    }

    /// <summary>Проект со слагом зарегистрирован в реестре (t_projects)?
    /// true/false — реестр прочитан (да/нет; реестра нет — false); null — не узнать: БД/юзер недоступны.</summary>
    public static async Task<bool?> ProjectExistsAsync(string host, int port, string user, string password, string slug)
    {
        try
        {
            await using var c = new NpgsqlConnection(Cs(host, port, user, password, "postgres"));
            await c.OpenAsync();
            // The maintenance database is checked first, so a missing registry returns false
            // instead of the null a failed connect to it would give.
            await using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = 'scada_registry'", c))
                if (await cmd.ExecuteScalarAsync() == null) return false;
            await using var r = new NpgsqlConnection(Cs(host, port, user, password, "scada_registry"));
            await r.OpenAsync();
            // Projects still marked 'importing' are not counted as registered.
            await using var sel = new NpgsqlCommand("SELECT 1 FROM t_projects WHERE slug = @s AND status <> 'importing'", r);
            sel.Parameters.AddWithValue("s", slug);
            return await sel.ExecuteScalarAsync() != null;
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01") { return false; }   // таблицы реестра нет
        catch { return null; }                           // недоступен/таймаут…
    }
}
