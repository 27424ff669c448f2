namespace RALRANOR.Veresiye;

/// <summary>Update health of the installed copy. It never downloads or installs anything.</summary>
internal sealed class UpdateEngine
{
    /// <summary>Installed version, updater folder, install lock and the update server's own answer.</summary>
    internal async Task<string> VerifyAsync()
    {
        var current = typeof(UpdateEngine).Assembly.GetName().Version ?? new Version(0, 0, 0);
        string server;
        try { server = await OnlineUpdateCatalog.CheckAsync(current) is { } release ? "Yeni sürüm yayında: " + release.Version : "Program güncel."; }
        catch (Exception ex) { server = "Güncelleme sunucusuna ulaşılamadı. " + ex.Message; }
        return string.Join(Environment.NewLine,
            "Kurulu sürüm: " + current.ToString(3),
            UpdaterLayout.Inspect(AppContext.BaseDirectory),
            "Kurulum: " + (UpdateTrust.Stage4InstallEnabled ? "açık" : "kapalı; imza ve lisans güncelleme hakkı doğrulanmadan paket kurulmaz."),
            "Yayıncı anahtarı: " + (UpdateTrust.TestPublisherKey ? "TEST anahtarı" : "canlı anahtar"),
            "Sunucu: " + server);
    }
}
